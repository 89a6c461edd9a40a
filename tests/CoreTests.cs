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
	}
}
