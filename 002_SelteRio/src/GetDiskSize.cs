/*
 * Measures each disk in the store on a background task and publishes the results as map. The
 * isRefreshing flag stops overlapping runs.
 */
using ObvaZa;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using wLibrary;

namespace SelteRio
{
	public class GetDiskSize
	{
		/// <summary>
		/// Keyed by disk.key. Logical drives store (available free space, total size). File disks
		/// store (0, file length). Disks that can't be measured are absent.
		/// </summary>
		public static SortedDictionary<long, Tuple<long, long>> map = new SortedDictionary<long, Tuple<long, long>>();
		public static bool isRefreshing;
		public static bool refresh()
		{
			if (isRefreshing) return false;
			isRefreshing = true;
			Task.Run(() =>
			{
				// The map is filled locally and swapped in at the end, so readers of
				// GetDiskSize.map never see it half built.
				var map = new SortedDictionary<long, Tuple<long, long>>();
				var disks = App.store?.disks;
				if (disks != null)
				{
					foreach (var disk in disks)
					{
						switch (disk.type)
						{
							case ObvaZa.Disk.Type.Logical:
								try
								{
									// logicalDrive is cast to a char to form the drive name passed
									// to DriveInfo. Drives that aren't ready or that throw are
									// left out.
									var driveInfo = new System.IO.DriveInfo(((char)disk.logicalDrive).ToString());
									if (driveInfo.IsReady) map[disk.key] = Tuple.Create(driveInfo.AvailableFreeSpace, driveInfo.TotalSize);
								}
								catch { }
								break;
							case ObvaZa.Disk.Type.File:
								var fileInfo = new wFileInfo(disk.path);
								if (fileInfo.existsAndIsFile) map[disk.key] = Tuple.Create(0L, fileInfo.length);
								break;
						}
					}
				}
				GetDiskSize.map = map;
				isRefreshing = false;
			});
			return true;
		}
	}
}
