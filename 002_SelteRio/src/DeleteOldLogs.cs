/*
 * Deletes .log files under the _logs folder whose last write is at least seven days old, on a
 * background task.
 */
using wLibrary;
using System.Linq;
using System.Threading.Tasks;

namespace SelteRio
{
	public class DeleteOldLogs
	{
		public static bool isChecking;
		public static bool check()
		{
			// Returns false without starting a second scan while one is still running.
			if (isChecking) return false;
			isChecking = true;
			Task.Run(delegate ()
			{
				try
				{
					var now = System.DateTime.UtcNow;
					foreach (var fd in wDirFileEnumerator.get(wCommon.baseDirectory + "_logs", "*.log", true).ToArray())
					{
						if ((now - fd.lastWriteTimeUtc).TotalDays >= 7)
						{
							// A file that can't be deleted is skipped and the rest are still
							// tried.
							try { System.IO.File.Delete(wCommon.baseDirectory + "_logs\\" + fd.cFileName); }
							catch { }
						}
					}
				}
				catch { }
				isChecking = false;
			});
			return true;
		}
	}
}
