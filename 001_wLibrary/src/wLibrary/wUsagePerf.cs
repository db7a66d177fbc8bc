using System;
using System.Diagnostics;

namespace wLibrary
{
	/// <summary>
	/// Usage as a fraction of wall-clock time: the growth of a used-time counter (in TimeSpan
	/// ticks) between two refreshes divided by the time that passed, e.g. 0.125 for 125 ms used in
	/// one second. value stays 0 until the second refresh.
	/// </summary>
	public class wUsagePerf
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();

		long lastUsedTicks = -1;
		long lastClockTicks;

		public double value;

		public void refresh(long usedTicks)
		{
			long clockTicks = clock.Elapsed.Ticks;

			lock (this)
			{
				long elapsed = clockTicks - lastClockTicks;
				if (lastUsedTicks >= 0 && elapsed > 0)
					value = Math.Max(0.0, Math.Min(1.0, (double)(usedTicks - lastUsedTicks) / elapsed));

				lastUsedTicks = usedTicks;
				lastClockTicks = clockTicks;
			}
		}
	}
}
