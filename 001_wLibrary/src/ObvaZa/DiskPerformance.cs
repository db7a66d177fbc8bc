/*
 * Watches every fixed, ready drive letter. DiskPerfThread rescans drives every 5 s and refreshes
 * each drive's wDiskPerf3 monitor every 500 ms; the monitors live in a static map keyed by drive
 * letter. getAll turns the monitors into DiskPerfData snapshots, adding free and total space from
 * DriveInfo, sorting by letter and passing through a wIntervalDataCache. The timing gates use
 * named keys in Common's shared timeout map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Automation;
using System.Windows.Media;
using wLibrary;

namespace ObvaZa
{
  public class DiskPerfData
  {
    public char drive;
    /// <summary>
    /// idleTimes and currentDiskQueueLengths hold one entry per disk extent of the volume, in
    /// extent order.
    /// </summary>
    public int[] idleTimes;
    public int[] currentDiskQueueLengths;
    public long availableFreeSpace;
    public long totalSize;

    public Color backgroundColor
    {
      get
      {
        // The drive shows red when it is at least 97% used or when any extent is idle 10% or less.
        // With 20 free of 1000, usedRatio is 0.98, so it is red.
        if (this.usedRatio >= 0.97 // 여유 공간 3% 미만
          || this.idleTimes.Any(i => i <= 10))
        {
          return Colors.Red;
        }
        return Colors.RoyalBlue;
      }
    }

    public double usedRatio
    {
      get
      {
        // 250 free of 1000 gives 0.75. A zero total gives 0 rather than dividing by zero.
        if (totalSize > 0)
          return 1 - ((double)availableFreeSpace / totalSize);
        else
          return 0;
      }
    }

    public string toString
    {
      get
      {
        StringBuilder sb = new StringBuilder(256);
        sb.Append(this.drive);
        sb.Append(':');
        foreach (var idle in this.idleTimes)
        {
          // Shows busy percent as 100 - idle, right-aligned to 3 characters; idle 65 gives " 35%".
          sb.Append(string.Format(" {0,3}%", 100 - idle));
        }

        return sb.ToString();
      }
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(256);
      sb.Append(this.drive);
      sb.Append(':');
      foreach (var idle in this.idleTimes)
      {
        sb.Append(string.Format(" {0,3}%", 100 - idle));
      }
      foreach (var queueLength in this.currentDiskQueueLengths)
      {
        sb.Append(string.Format(" {0:N0}", queueLength));
      }
      sb.Append(" (" + wCommon.byteSizeToString(this.availableFreeSpace) + " / " + wCommon.byteSizeToString(this.totalSize) + ")");
      return sb.ToString();
    }
  }

  public class DiskPerfThread : wLibrary.wThread
  {
    /// <summary>
    /// start replaces this reference on every call.
    /// </summary>
    private static DiskPerfThread diskPerfThread;
    /// <summary>
    /// A null value marks a drive with no readable extents, so it is not probed again until it
    /// disappears.
    /// </summary>
    private static ConcurrentDictionary<char, wDiskPerf3> map = new ConcurrentDictionary<char, wDiskPerf3>();
    private static wIntervalDataCache<List<DiskPerfData>> lastDatas = new wIntervalDataCache<List<DiskPerfData>>();

    public static void start()
    {
      diskPerfThread = new DiskPerfThread();
      diskPerfThread.start("_DiskPerf", true);
    }

    public static void stop()
    {
      diskPerfThread?.stop(true);
    }

    public static List<DiskPerfData> getAll()
    {
      // The builder skips null monitors and queries DriveInfo on each build.
      return lastDatas.get(200, old =>
      {
        List<DiskPerfData> ret = new List<DiskPerfData>();

        foreach (var pair in map)
        {
          if (pair.Value != null)
          {
            DriveInfo drive = new DriveInfo($@"{pair.Key}:");
            DiskPerfData data = new DiskPerfData()
            {
              drive = pair.Key,
              idleTimes = pair.Value.lastDatas.Select(i => i.idleTime).ToArray(),
              currentDiskQueueLengths = pair.Value.lastDatas.Select(i => i.queueLength).ToArray(),
              availableFreeSpace = drive.AvailableFreeSpace,
              totalSize = drive.TotalSize
            };
            ret.Add(data);
          }
        }

        ret.Sort((x, y) => x.drive.CompareTo(y.drive));
        return ret;
      });
    }

    protected override bool begin()
    {
      // Runs the Windows command that turns disk performance counters on.
      wRunCommand.run("diskperf.exe -y", null, null);
      return true;
    }

    protected override bool run()
    {
      // isTimedout returns true on its first call, so both the rescan and the refresh run on the
      // first pass.
      if (Common.isTimedout("DiskPerfGet", 5000))
      {
        try
        {
          SortedDictionary<int, string> indexToInterfaceName = null;

          List<char> usedDrives = new List<char>();

          foreach (var driveInfo in DriveInfo.GetDrives())
          {
            if (driveInfo.DriveType == DriveType.Fixed && driveInfo.IsReady == true)
            {
              // Only drives not yet in the map get a monitor built, so existing monitors keep
              // their state.
              var drive = driveInfo.Name[0];

              usedDrives.Add(drive);

              wDiskPerf3 diskPerf = null;
              if (map.TryGetValue(drive, out diskPerf) == false)
              {
                // The disk-number-to-interface map is fetched at most once per rescan, and only
                // when a new drive appears. If it fails, the drive is skipped and retried on the
                // next rescan.
                if (indexToInterfaceName == null)
                {
                  indexToInterfaceName = wDiskPerf3.getDiskIndexToInterfaceNameMap();
                  if (indexToInterfaceName == null)
                    continue;
                }

                var extents = wDiskPerf3.getDiskExtents(drive);
                if (extents == null)
                {
                  map[drive] = null;
                }
                else
                {
                  List<IntPtr> hFiles = new List<IntPtr>();
                  foreach (var extent in extents)
                  {
                    string diskInterfaceName;
                    indexToInterfaceName.TryGetValue(extent.DiskNumber, out diskInterfaceName);

                    // A disk with no interface name gets IntPtr.Zero, so hFiles stays
                    // index-aligned with extents and lastDatas.
                    IntPtr hFile = diskInterfaceName != null ? wDiskPerf3.openDisk(diskInterfaceName) : IntPtr.Zero;
                    hFiles.Add(hFile);
                  }

                  diskPerf = new wDiskPerf3()
                  {
                    diskExtents = extents,
                    drive = drive,
                    hFiles = hFiles.ToArray(),
                    lastDatas = new wDiskPerf3.Data[hFiles.Count],
                    lastDiskPerformances = new wImport.DISK_PERFORMANCE[hFiles.Count]
                  };
                  diskPerf.refresh();

                  map[drive] = diskPerf;
                }
              }
            }
          }

          // Keys returns a snapshot, so entries can be removed inside this loop. Any drive missing
          // from this scan is removed and its monitor disposed.
          foreach (var drive in map.Keys)
          {
            if (usedDrives.IndexOf(drive) < 0)
            {
              wDiskPerf3 value;
              if (map.TryRemove(drive, out value))
              {
                value?.Dispose();
              }
            }
          }
        }
        catch
        {
        }
      }

      if (Common.isTimedout("DiskPerfRefresh", 500))
      {
        foreach (var diskPerf in map.Values)
        {
          diskPerf?.refresh();
        }
      }

      waitEvent(true, 500);
      return true;
    }

    /// <summary>
    /// Disposes each monitor separately so that one failure does not stop the others, then empties
    /// the map.
    /// </summary>
    protected override void end()
    {
      foreach (var pair in map)
      {
        try
        {
          pair.Value?.Dispose();
        }
        catch
        {
        }
      }
      map.Clear();
    }
  }
}
