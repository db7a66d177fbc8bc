using System;

namespace wLibrary
{
	/// <summary>
	/// Total CPU load of this machine over all processors, from GetSystemTimes between two
	/// refreshes. usage is in percent like wGpuPerf3's, and stays 0 until the second refresh.
	/// </summary>
	public class wCpuPerf3
	{
		long lastIdle;
		long lastTotal;

		public float usage;

		public void refresh()
		{
			long idle, kernel, user;
			if (!wImport.GetSystemTimes(out idle, out kernel, out user))
				return;

			lock (this)
			{
				// Kernel time includes the idle time.
				long total = kernel + user;
				long totalDelta = total - lastTotal;
				if (lastTotal != 0 && totalDelta > 0)
					usage = Math.Max(0f, Math.Min(100f, 100f * (totalDelta - (idle - lastIdle)) / totalDelta));

				lastIdle = idle;
				lastTotal = total;
			}
		}
	}
}
