/*
 * Keeps a running total shared across the process, updated under a lock. It also looks up a
 * thread's start address with a WMI Win32_Thread query. The two static members share no state.
 */
using System;
using System.Management;

namespace NetSim.Core
{
	public class NestingCounter
	{
		private static object _lock = new object();
		
		private static int count = 0;
		/// <summary>
		/// Adds a possibly negative amount and returns the new total under the lock; from zero,
		/// Count(1) then Count(-1) returns 1 then 0.
		/// </summary>
		public static int Count(int add)
		{
			lock(_lock)
			{
				count += add;
				return count;
			}
		}

        public static uint GetThreadStartAddress(int pid, int tid)
        {
            string query = String.Format("SELECT * FROM Win32_Thread WHERE ProcessHandle = {0} AND Handle = {1}", pid, tid);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection threads = searcher.Get())
            {
                // Returns 0 unless exactly one thread matches both the process id and the thread
                // id.
                if (threads.Count != 1)
                    return 0;

                foreach (ManagementObject thread in threads)
                    return (uint)thread.Properties["StartAddress"].Value;

                return 0; // won't reach this
            }
        }
	}
}
