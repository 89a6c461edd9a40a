using System;
using System.Threading;
using NetSim.Core;
using Xunit;

namespace NetSim.Tests
{
	/// <summary>The rules the simulator's scheduling rests on.</summary>
	public class CoreTests
	{
		[Fact]
		public void PriorityQueueGivesEarliestFirstAndKeepsArrivalOrder()
		{
			BinaryPriorityQueue queue = new BinaryPriorityQueue();
			Assert.Equal(0, queue.Push(50L, "late"));
			Assert.NotEqual(0, queue.Push(70L, "later"));
			Assert.Equal(0, queue.Push(10L, "first"));
			queue.Push(50L, "late too");
			Assert.Equal("first", ((IPriorityQueueEntry)queue.Peek()).Value);
			string order = "";
			while (queue.Count > 0)
				order += ((IPriorityQueueEntry)queue.Pop()).Value + ";";
			Assert.Equal("first;late;late too;later;", order);
		}

		[Fact]
		public void PoolRunsDelayedJobAtItsTime()
		{
			Isolated.Run(RunDelayedJobs);
		}

		private static void RunDelayedJobs()
		{
			// A job queued earlier than the current earliest must not wait for the later one.
			ManualResetEvent early = new ManualResetEvent(false);
			ManagedThreadPool.QueueUserWorkItem(delegate { }, null, 50000000L);  // 5 s
			Thread.Sleep(100);
			ManagedThreadPool.QueueUserWorkItem(delegate { early.Set(); }, null, 1000000L);  // 0.1 s
			Assert.True(early.WaitOne(2000), "the earlier job did not run at its time");
		}

		[Fact]
		public void SynchronizedDoubleHashtableKeepsKeysAndValuesInStep()
		{
			// One thread adds a pair while another removes it by its key: the tables must agree.
			DoubleHashtable table = DoubleHashtable.Synchronized(new DoubleHashtable());
			bool done = false;
			Exception failure = null;
			Thread remover = new Thread(delegate()
			{
				try
				{
					while (!Volatile.Read(ref done))
						table.RemoveByKey(1);
				}
				catch (Exception e) { failure = e; }
			});
			remover.Start();
			for (int i = 0; i < 200000; i++)
			{
				try { table.Add(1, "one"); }
				catch (ArgumentException) { }
			}
			Volatile.Write(ref done, true);
			remover.Join();
			Assert.Null(failure);
			table.RemoveByKey(1);
			Assert.Null(table.GetKey("one"));
		}

		[Fact]
		public void EventLogGivesEachEntryToOneReader()
		{
			// Two readers take entries while they are logged, as the console and a remote client do.
			EventLog log = new EventLog();
			int taken = 0;
			bool done = false;
			Exception failure = null;
			ThreadStart read = delegate()
			{
				try
				{
					Event e;
					while (!Volatile.Read(ref done))
						if (log.GetLogEntry(out e, true))
							Interlocked.Increment(ref taken);
				}
				catch (Exception x) { failure = x; }
			};
			Thread first = new Thread(read), second = new Thread(read);
			first.Start();
			second.Start();
			// Each entry is logged once the one before it was taken, so both readers find it the only one.
			for (int i = 1; i <= 20000 && failure == null; i++)
			{
				log.Notice("entry");
				while (Volatile.Read(ref taken) < i && failure == null)
					Thread.Yield();
			}
			Volatile.Write(ref done, true);
			first.Join();
			second.Join();
			Assert.Null(failure);
			Assert.Equal(20000, taken);
		}

		[Fact]
		public void ReorderCountsQueuedBytesFromTheExpectedNumber()
		{
			PacketReorder reorder = new PacketReorder();
			byte[] data;
			bool last;
			reorder.Add(100, new byte[] { 1 }, 100, true, false, out data, out last);
			Assert.Equal(1, reorder.Available(100));
			reorder.Add(101, new byte[] { 2, 3, 4 }, 100, true, false, out data, out last);
			Assert.Equal(4, reorder.Available(100));
		}
	}
}
