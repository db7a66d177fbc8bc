/*
 * Counts .dmp files under the base directory, searching recursively, on a background task. It logs
 * the count with each file's name, time and size, but only when the count differs from the
 * previous scan.
 */
using wLibrary;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SelteRio
{
	public class GetDumpFiles
	{
		/// <summary>
		/// Starts at 0, so nothing is logged until at least one dump file appears.
		/// </summary>
		public static int fileCount;
		public static bool isRefreshing;
		public static bool refresh()
		{
			if (isRefreshing) return false;
			isRefreshing = true;
			Task.Run(() =>
			{
				try
				{
					var fds = wDirFileEnumerator.get(wCommon.baseDirectory, "*.dmp", true).ToArray();
					var fileCount = fds.Count();
					// Only the count is compared. Replacing one dump with another of the same
					// count logs nothing, while going from 0 to 2 logs both files.
					if (fileCount != GetDumpFiles.fileCount)
					{
						GetDumpFiles.fileCount = fileCount;

                        var stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("The number of dump files is " + fileCount + ".");
                        foreach (var fd in fds)
						{
							stringBuilder.AppendLine("- " + fd.cFileName + " (" + wCommon.dateTimeToString(fd.lastWriteTimeUtc, false) + ") (" + wCommon.byteSizeToString(fd.length) + ")");
						}

                        Import.writeLog(stringBuilder.ToString());
                    }
				}
				catch { }
				isRefreshing = false;
			});
			return true;
		}
	}
}
