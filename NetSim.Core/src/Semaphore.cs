using System;
using System.Threading;

namespace NetSim.Core
{
	/// <summary>
	/// A counting semaphore: AddOne releases one count, WaitOne blocks until a count is free and
	/// takes it.
	/// </summary>
	public class Semaphore
	{
		private int count;
		private readonly object countLock = new object();

		public Semaphore(int initialCount)
		{
			count = initialCount;
		}

		public void AddOne()
		{
			lock (countLock)
			{
				count++;
				Monitor.Pulse(countLock);
			}
		}

		public void WaitOne()
		{
			lock (countLock)
			{
				while (count == 0)
					Monitor.Wait(countLock);
				count--;
			}
		}
	}
}
