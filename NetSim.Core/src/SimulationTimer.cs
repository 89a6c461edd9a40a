/*
 * Measures time and computes deadlines for simulated delays. It uses the Win32 performance counter
 * when available and DateTime ticks otherwise. Delays are given in 100-ns TimeSpan ticks,
 * converted to counter units, then scaled by the speed factor.
 */
using System;
using System.Runtime.InteropServices;

namespace NetSim.Core
{
	public class SimulationTimer
	{
		public SimulationTimer() : this(1.0f) {}

		[DllImport("Kernel32.dll")]
		private static extern int QueryPerformanceFrequency(ref long frequency);

		[DllImport("Kernel32.dll")]
		private static extern int QueryPerformanceCounter(ref long count);

		private long highResTimerFrequency = TimeSpan.TicksPerSecond;
		private bool highResTimerSupported = false;

		public SimulationTimer(float speed)
		{
			this.speed = speed;

			// Without high-resolution support, the frequency keeps TicksPerSecond, so Now and the
			// delays stay in DateTime ticks.
			highResTimerSupported = QueryPerformanceFrequency(ref highResTimerFrequency) != 0 ? true : false;

			if (!highResTimerSupported)
				Simulator.GetInstance().Events.Warning("Your hardware doesn't support high resolution timer. "+
				 "The times measured by the simulator and hence times of packet delays will be very inaccurate");
		}

		private float speed;

		public float Speed
		{
			get
			{
				return speed;
			}
			set
			{
				speed = value;
			}
		}

		public long GetTimeAfterDelay(long ticksDelay)
		{
			return GetTimeAfterDelay(ticksDelay, Now);
		}

	    public long GetTimeAfterDelay(long ticksDelay, long time)
		{
			// With a frequency of 3,000,000, a 10,000-tick (1 ms) delay becomes 3,000 counts; a
			// speed of 2.0 then makes it 6,000.
			if (highResTimerSupported)
				ticksDelay = ticksDelay * highResTimerFrequency / TimeSpan.TicksPerSecond;
			return time + (long)((double)speed * ticksDelay);
		}

		public long Now
		{
			get
			{
				long count = 0;

				if (highResTimerSupported)
					QueryPerformanceCounter(ref count);
				else
					count = DateTime.Now.Ticks;
				return count;
			}
		}
	}
}
