using System;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Runtime.CompilerServices;

namespace NetSim.Core
{
	/// <summary>
	/// A fixed set of background workers runs jobs from a priority queue keyed by simulated time. A
	/// job runs once its key is at or before Simulator.Timer.Now.
	/// </summary>
	public class ManagedThreadPool
	{

		// Object that holds the _callback and _state
		private class WaitingCallback
		{
			private WaitCallback _callback;
			private Object _state;

			public WaitingCallback(WaitCallback callback, Object state)
			{
				_callback = callback;
				_state = state;
			}

			public WaitCallback Callback
			{
				get { return _callback; }
			}

			public Object State
			{
				get { return _state; }
			}
		}

		// Constants
		const int _maxWorkerThreads = 25;

		// Instance variables
		private static IPriorityQueue _waitingCallbacks;
		/// <summary>
		/// Every queued job adds one count, and each worker takes one count before looking at the
		/// queue.
		/// </summary>
		private static Semaphore _workerThreadNeeded;
		private static ArrayList _workerThreads;
		private static int _inUseThreads;
		private static object _poolLock;

		// to use in the RegisterWaitingCallback
		private static AutoResetEvent waitingForTimerEvent;
		/// <summary>
		/// 0 or 1. Only the worker that sets it to 1 waits with a timeout until the earliest job.
		/// The others wait up to a day for a signal.
		/// </summary>
		private static int waitingForTimer;

		// constructor 
		static ManagedThreadPool()
		{
			_poolLock = new object();
			// Starts signalled, so the first waiter passes immediately and computes its timeout.
			waitingForTimerEvent = new AutoResetEvent(true);
			waitingForTimer = 0;
			Initialize();
		}

		// Initializes this pool
		private static void Initialize()
		{
			_waitingCallbacks = new BinaryPriorityQueue();
			_workerThreads = new ArrayList();
			_inUseThreads = 0;
			// The count starts at zero, so new workers block until a job is queued.
			_workerThreadNeeded = new Semaphore(0);
			
			// Create MaxWorkerThreads worker threads that wait until they are needed
			for (int threadCount=0; threadCount < _maxWorkerThreads; threadCount++)
			{
				Thread thread = new Thread(new ThreadStart(ManagedThreadPool.ProcessQueuedItems));
				_workerThreads.Add(thread);

				// Configure the worker thread
				thread.Name = "ManagedPoolThread #" + threadCount.ToString();
				// Background threads do not keep the process alive at exit.
				thread.IsBackground = true;
				thread.Priority= ThreadPriority.AboveNormal;
				thread.Start();
			}

			// Raises the priority of the whole process, and this is repeated on every Reset.
			System.Diagnostics.Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
		}

		// static methods
		public static void QueueUserWorkItem(WaitCallback callback)
		{
			QueueUserWorkItem(callback, null, 0);
		}

		public static void QueueUserWorkItem(WaitCallback callback, Object state)
		{
			QueueUserWorkItem(callback, state, 0);
		}

		public static void QueueUserWorkItem(WaitCallback callback, Object state, long waitTime)
		{
			if (waitTime == 0)
			{
				WaitingCallback waiting = new WaitingCallback(callback, state);

				// Queue the WaitingCallback object
				lock (_poolLock)
				{
					// Key 0 puts the job ahead of any job with a later time.
					_waitingCallbacks.Push(0L, waiting);
				}

				// Signal to a thread that a work is available
				_workerThreadNeeded.AddOne();

				// wake up some thread which can handle the callbacks correctly
				waitingForTimerEvent.Set();
			}
			else
			{
				long timeToExecute = Simulator.Timer.GetTimeAfterDelay(waitTime);
				QueueUserWorkItemAt(callback, state, timeToExecute);
			}
		}

		public static void QueueUserWorkItemAt(WaitCallback callback, Object state, long timeToExecute)
		{
			WaitingCallback waiting = new WaitingCallback(callback, state);
			bool firstElement = false;

			lock (_poolLock)
			{
				// Push returns 0 when the new job becomes the earliest, and only then must the
				// timer wait be recalculated.
				firstElement = (_waitingCallbacks.Push(timeToExecute, waiting) == 0);
			}

			_workerThreadNeeded.AddOne();
			if (firstElement)
				waitingForTimerEvent.Set();
		}




		/// <summary>
		/// Disposes the pending job states, aborts the workers, and then rebuilds the queue, the
		/// semaphore and the threads, all under the pool lock.
		/// </summary>
		public static void Reset()
		{
			WaitingCallback w;
			lock (_poolLock)
			{
				try
				{
					foreach (IPriorityQueueEntry qe in _waitingCallbacks)
					{
						w = (WaitingCallback) qe.Value;
						if (w.State is IDisposable)
							((IDisposable)w.State).Dispose();
					}
				}
				catch {}

				try
				{
					foreach (Thread t in _workerThreads)
					{
						if (t != null) 
							t.Abort("reset");
					}
				}
				catch {}

				// Under Mono a worker that was suspended and resumed while it waited sees the abort
				// only when its wait ends, so every wait is ended here.
				for (int i = 0; i < _maxWorkerThreads; i++)
				{
					_workerThreadNeeded.AddOne();
					waitingForTimerEvent.Set();
				}

				Initialize();
			}
		}

		public static void Pause()
		{
			lock (_poolLock)
			{
				try
				{
					foreach (Thread t in _workerThreads)
					{
						if (t != null)
						{
							try
							{
								t.Suspend();
							}
							catch (ThreadStateException) {};
						}
					}
				}
				catch {}
			}
		}

		public static void Resume()
		{
			// Not under the pool lock: a worker suspended while it held the lock keeps it until it
			// is resumed.
			{
				try
				{
					foreach (Thread t in _workerThreads)
					{
						if (t != null)
						{
							try
							{
								t.Resume();
							}
							catch (ThreadStateException) {};
						}
					}
				}
				catch {}
			}
		}





		public static int MaxThreads
		{
			get { return _maxWorkerThreads;}
		}

		public static int ActiveThreads
		{
			get { return _inUseThreads; }
		}
		public static int WaitingCallbacks
		{
			get
			{
				lock (_poolLock)
				{
					return _waitingCallbacks.Count;
				}
			}
		}




		public static event UnhandledExceptionEventHandler UnhandledException;

		

		// This the method that the worker threads use to get/execute
		// callback functions that are queued.
		private static void ProcessQueuedItems()
		{
			// A fallback timeout for workers that are not the timer waiter.
			TimeSpan maximumWaitTime = new TimeSpan(1, 0, 0, 0, 0); // one day

			// Process indefinitely
			while (true)
			{
				// Sleep until thread is ready to process callbacks
				_workerThreadNeeded.WaitOne();

				// Find a waiting callback to processiterate
				WaitingCallback waiting = null;
				
				IPriorityQueueEntry entry;
				do
				{
					entry = null;
					lock (_poolLock)
					{
						
						try
						{
							entry = (IPriorityQueueEntry) _waitingCallbacks.Peek();
						}
						catch {}

						// Only due jobs are popped. Taking a job sets the event so another waiter
						// re-checks the queue.
						if (entry != null && (long)entry.Key <= Simulator.Timer.Now)	// process event
						{
							waiting = (WaitingCallback) ((IPriorityQueueEntry)_waitingCallbacks.Pop()).Value;
							
							// Wake the waiting thread
							waitingForTimerEvent.Set();
						}
					}

					// ok, we need to wait for the next event to happen
					// or for somebody to notify us that the time has changed so we need to recalculate the time to wait
					if (entry != null && waiting == null)	// wait for someone to let me know that new callback has come
					{
						TimeSpan waitTime = maximumWaitTime;

						// another thread is waiting on the timer already, so just wait for signalization to
						// wake up if an event happens earlier than this
						if (Interlocked.Exchange(ref waitingForTimer, 1) == 0)
						{
							// The tick difference becomes a TimeSpan in 100 ns units, so the wait
							// assumes simulated ticks have that length.
							long diff = (long)entry.Key - Simulator.Timer.Now;
							if (diff < 0)
								waitTime = TimeSpan.Zero;
							else waitTime = new TimeSpan(diff);
						}
					
						bool signalled = waitingForTimerEvent.WaitOne(waitTime, false);
						// The timer waiter clears the flag for the next worker; so does a worker woken
						// by a signal, since an earlier job may have come and must be timed anew.
						if (signalled || !waitTime.Equals(maximumWaitTime))
							Interlocked.Exchange(ref waitingForTimer, 0);
					}
				}
				while (entry != null && (waiting == null));

				// everything is OK. we are going to process it
				if (waiting == null)
					continue;

				// Do the work
				try
				{
					try
					{
						Interlocked.Increment(ref _inUseThreads);
						                                            
						// An exception from a job goes to UnhandledException and does not end the
						// worker. Exceptions from the handler are swallowed.
						waiting.Callback(waiting.State);
					}
					catch (Exception e)
					{
						try 
						{
							// Copying to a local means an unsubscribe between the check and the
							// call cannot null the handler.
							UnhandledExceptionEventHandler handler = UnhandledException;
							if (handler != null)
								handler(typeof(ManagedThreadPool), new UnhandledExceptionEventArgs(e,false));
						}
						catch{}
					}
				}
				finally
				{
					Interlocked.Decrement(ref _inUseThreads);
				}
			} // while processing
		}
	}
}
