/*
 * Reads physical memory through GlobalMemoryStatusEx into kilobyte fields and formats used over
 * total memory in gigabytes.
 */
using System;

namespace ObvaZa
{
	public class Memory
	{
		static public Memory get()
		{
			try
			{
				var result = new Memory();

				var memoryStatusEx = new wLibrary.wImport.MEMORYSTATUSEX();
				// If the call fails both fields stay 0, so ToString returns null; an exception
				// makes get return null.
				if (wLibrary.wImport.GlobalMemoryStatusEx(memoryStatusEx) == true)
				{
					result.freePhysicalMemory = memoryStatusEx.ullAvailPhys / 1024;
					result.totalVisibleMemory = memoryStatusEx.ullTotalPhys / 1024;
				}

				return result;
			}
			catch
			{
			}

			return null;
		}

		public ulong freePhysicalMemory { get; set; }
		public ulong totalVisibleMemory { get; set; }

		public ulong usedPhysicalMemory => totalVisibleMemory - freePhysicalMemory;

		public override string ToString()
		{
			ulong usedPhysicalMemory = this.usedPhysicalMemory;
			ulong totalVisibleMemory = this.totalVisibleMemory;

			if ((usedPhysicalMemory <= 0) || (totalVisibleMemory <= 0))
				return null;

			// Kilobytes divided by 1024 twice give gigabytes, e.g. 8,388,608 KB shows as 8.0.
			return string.Format("{0:N1}/{1:N1}", (double)usedPhysicalMemory / 1024 / 1024, (double)totalVisibleMemory / 1024 / 1024);
		}
    }
}
