using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace wLibrary
{
  /// <summary>
  /// Builds a tree of physical drives, their partitions, logical drives and volumes from several
  /// WMI classes, a direct read of each disk's partition table, and volume IOCTLs. The steps in
  /// getPhysicalDrives use one another's results and must keep their order.
  /// </summary>
  public class wDiskInfo
  {
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNamesForVolumeNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNamesForVolumeNameW(
        string lpszVolumeName,
        string lpszVolumePathNames,
        int cchBufferLength,
        out int lpcchReturnLength);

    [DllImport("kernel32.dll", EntryPoint = "FindFirstVolumeW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstVolumeW(StringBuilder lpszVolumeName, int cchBufferLength);

    [DllImport("kernel32.dll", EntryPoint = "FindNextVolumeW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextVolumeW(
        IntPtr hFindVolume,
        StringBuilder lpszVolumeName,
        int cchBufferLength);

    [DllImport("kernel32.dll", EntryPoint = "FindVolumeClose", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindVolumeClose(IntPtr hFindVolume);

    [DllImport("kernel32.dll", EntryPoint = "QueryDosDeviceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int QueryDosDeviceW(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

    [DllImport("kernel32.dll", EntryPoint = "SetVolumeMountPointW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetVolumeMountPointW(string lpszVolumeMountPoint, string lpszVolumeName);

    #region PhysicalDrive, Partition, LogicalDrive, Volume

    /// <summary>
    /// Physical disk of computer, i.e. independent storage unit containing partitions.
    /// Target of this class is to get its partitions.
    /// </summary>
    public class PhysicalDrive
    {
      /// <summary>
      /// DeviceID property value.
      /// Releases: W2003, VTA, W2K, W2K3sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public string deviceId { get; set; }

      /// <summary>
      /// FirmwareRevision property value.
      /// Releases: W2003, VTA, W2000, W2003sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public string firmwareRevision { get; set; }

      /// <summary>
      /// Index property value.
      /// Releases: W2003, VTA, W2000, W2003sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public uint index { get; set; }

      /// <summary>
      /// MediaType property value.
      /// Releases: WVTA, W7, W8, W8.1, W10.
      /// </summary>
      public ushort mediaType { get; set; }

      /// <summary>
      /// Model property value.
      /// Releases: W2003, VTA, W2000, W2003sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public string model { get; set; }

      /// <summary>
      /// Partitions of this physical disk.
      /// </summary>
      public List<Partition> partitions = new List<Partition>();

      /// <summary>
      /// SerialNumber property value. Reliability is unknown, fill lost on Win2000.
      /// Releases: VTA, W2003sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public string serialNumber { get; set; }

      /// <summary>
      /// SpindleSpeed property value.
      /// Releases: W7, W8, W8.1, W10.
      /// </summary>
      public uint spindleSpeed { get; set; }

      /// <summary>
      /// TotalSectors property value, i.e. number of sectors of drive.
      /// Use TotalSectors * BytesPerSector instead of Size.
      /// Because Size returns value higher than 2TB truncated by 2TB (which is incorrect).
      /// Releases: W2003sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public ulong blockCount;

      /// <summary>
      /// Releases: W2003sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public ulong blockSize;

      /// <summary>
      /// Partitioning parsed directly from disk.
      /// </summary>
      public wDiskPartition diskPartition;

      /// <summary>
      /// Size in bytes.
      /// Releases: W2003sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public ulong size;

      /// <summary>
      /// Do we have partitions parsed directory from disk (by wDiskPartition)?
      /// If not, PhysicalDrive.partitions and PhysicalDrive.partitionType won't be valid.
      /// </summary>
      public bool partitionsParsedDirectly;
      
      /// <summary>
      /// Releases: W2003sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public wDiskPartition.Type partitionType;


      /// <summary>
      /// Returns true, if disk is HDD, false otherwise.
      /// </summary>
      public bool isHdd
      {
        get
        {
          // mediaType is filled only from MSFT_PhysicalDisk. When that query fails or matches no
          // drive, it stays 0 and both isHdd and isSsd are false.
          return this.mediaType == 3;
        }
      }

      /// <summary>
      /// Returns true, if disk is SSD, false otherwise.
      /// </summary>
      public bool isSsd
      {
        get
        {
          return this.mediaType == 4;
        }
      }

      /// <summary>
      /// Returns size of disk as formatted string.
      /// Use this.size, if you need size as a number.
      /// </summary>
      public string sizeStr
      {
        get
        {
          return wCommon.byteSizeToString((long)this.size);
        }
      }

      public override string ToString()
      {
        // Formatting goes through the replaceable toString delegate, so each instance can change
        // its text. Setting the delegate to null makes ToString throw.
        return this.toString(this);
      }

      /// <summary>
      /// Returns information about PhysicalDrive custom builded.
      /// </summary>
      public System.Func<PhysicalDrive, string> toString = (physicalDrive) =>
      {
        return String.Format("PhysicalDrive{0} ({1}) (Size: {2}) (S/N: {3}) (Firmware: {4})", physicalDrive.index, physicalDrive.model, wCommon.byteSizeToString((long)physicalDrive.size), physicalDrive.serialNumber, physicalDrive.firmwareRevision);
      };
    }

    /// <summary>
    /// Partition of physical drive.
    /// One partition can contain only one logical drive.
    /// </summary>
    public class Partition
    {
      /// <summary>
      /// DeviceID property value.
      /// Releases: W2003, VTA, W2K, W2K3sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public string deviceId;

      /// <summary>
      /// Index property value.
      /// Releases: W2003, VTA, W2K, W2K3sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public uint index;

      /// <summary>
      /// Bootable property value.
      /// Releases: W2003sp1, VTA, W2K, W2K3, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public bool isBootable;

      /// <summary>
      /// Parent physical drive.
      /// </summary>
      public PhysicalDrive physicalDrive;

      /// <summary>
      /// DiskIndex property value, i.e. index of the parent physical drive.
      /// Releases: W2003sp1, VTA, W2K, W2K3, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public uint physicalDriveIndex;

      /// <summary>
      /// Size property value.
      /// Releases: W2003sp1, VTA, W2K, W2K3, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public ulong size;

      /// <summary>
      /// Type property value.
      /// Releases: W2003sp1, VTA, W2K, W2K3, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public string type;

      /// <summary>
      /// Logical drive of this partition.
      /// </summary>
      public LogicalDrive logicalDrive;

      /// <summary>
      /// Volume of this partition.
      /// When set together with partition.physicalDrive, then value of partition.physicalDrive.partitionsParsedDirectly is true (and with that knowledge is wDiskPartition.partitionTableEntries for things like GUID, etc.). 
      /// </summary>
      public Volume volume;

      public override string ToString()
      {
        return this.toString(this);
      }

      /// <summary>
      /// Returns information about Partition custom builded.
      /// </summary>
      public System.Func<Partition, string> toString = (partition) =>
      {
        return String.Format("Partition{0} (Size: {1}) ({2}){3} {4}", partition.index, wCommon.byteSizeToString((long)partition.size), partition.type, partition.isBootable ? " (Bootable)" : "", partition.logicalDrive);
      };
    }

    /// <summary>
    /// When placing data to drive it appears in directory structure and this class represents that type of drive.
    /// </summary>
    public class LogicalDrive
    {
      /// <summary>
      /// DeviceID property value.
      /// Releases: W2003, VTA, W2K, W2K3sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public string deviceId;

      /// <summary>
      /// DriveType property value.
      /// Releases: W2003, VTA, W2K, W2K3sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public uint driveType;

      /// <summary>
      /// FileSystem property value.
      /// Releases: W2003, VTA, W2K, W2K3sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public string fileSystem;

      /// <summary>
      /// MediaType property value.
      /// Releases: W2003, VTA, W2K, W2K3sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public uint? mediaType;

      /// <summary>
      /// VolumeName property value.
      /// Releases: W2003, VTA, W2K, W2K3sp1, W2008, W7, W8, W8.1, W10.
      /// </summary>
      public string volumeName;

      /// <summary>
      /// Parent partition for this logical drive.
      /// Partition without logical drive (i.e. without drive letter) is empty.
      /// </summary>
      public Partition partition;

      public override string ToString()
      {
        return this.toString(this);
      }

      /// <summary>
      /// Returns information about LogicalDrive custom builded.
      /// </summary>
      public System.Func<LogicalDrive, string> toString = (logicalDrive) =>
      {
        return "(" + logicalDrive.deviceId + " " + logicalDrive.volumeName + ") (" + logicalDrive.fileSystem + ")";
      };
    }

    /// <summary>
    /// (\\?\Volume{EB93EE18-F246-47D8-B22B-8BB9229E2629}\) (\\?\C:\) (\\Device\HarddiskVolume2) (C:\).
    /// </summary>
    public class Volume
    {
      /// <summary>
      /// Device name of the volume. (\\Device\HarddiskVolume2).
      /// </summary>
      public string deviceName;

      /// <summary>
      /// Volume DOS list. This is internal name for Windows. (C:\).
      /// </summary>
      public List<string> dosNames = new List<string>();

      /// <summary>
      /// Volume DOS names to string.
      /// </summary>
      public string dosNamesToString
      {
        get
        {
          return wCommon.arrayConcatenate(this.dosNames, ", ");
        }
      }

      /// <summary>
      /// Mounted volume name. If volume is not mounted, it is empty. (\\?\Volume{EB93EE18-F246-47D8-B22B-8BB9229E2629}\).
      /// </summary>
      public string volumeName;

      /// <summary>
      /// Disk can contains in partitions multiple volumes if mounted.
      /// Then every partition has as its volume as a first volume.
      /// If there are are another volumes, they are mounted in directory.
      /// If volume is in physical drive, but not in it's partition (i.e. volume[i] where i > 1).
      /// </summary>
      public Partition partition;

      /// <summary>
      /// Report discovered instance of this class.
      /// </summary>
      public System.Func<Volume, string> toString
      {
        get
        {
          // Unlike the other classes, this delegate has no setter and a new one is built on every
          // read, so Volume output cannot be changed per instance.
          return (volume) => { return "(" + volume.deviceName + ") (" + volume.volumeName + ") (" + volume.dosNamesToString + ")"; };
        }
      }

      public override string ToString()
      {
        return this.toString(this);
      }
    }

    #endregion

    /// <summary>
    /// Sequential layout of three 32-bit ints, 12 bytes, filled by IOCTL_STORAGE_GET_DEVICE_NUMBER.
    /// The field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct STORAGE_DEVICE_NUMBER
    {
      public int deviceType;
      public int deviceNumber;
      public int partitionNumber;
    }

    /// <summary>
    /// Returns all physical drives and their partitions and logical drives.
    /// </summary>
    public static List<PhysicalDrive> getPhysicalDrives()
    {
      // Create list of physical drives.
      List<PhysicalDrive> physicalDrives = new List<PhysicalDrive>();

      // Get physical drives.
      // https://social.msdn.microsoft.com/Forums/vstudio/en-US/8d0f939e-679c-4ff7-b8b1-7d123e02e405/wmi-diskdrive-similar-to-win32diskdrive
      try
      {
        using ( ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive") ) // Win32_DiskDrive is not on CIMOM 1.1.3, but still works.
        {
          // Each WMI row is built in its own try, so a row with a null DeviceID or a property of
          // an unexpected type is skipped while the others are kept. GetPropertyValue returns
          // boxed values, and unboxing needs the exact WMI type, which is why BytesPerSector is
          // read as uint before widening to ulong.
          foreach ( ManagementObject managementObject in searcher.Get() )
            using ( managementObject )
              try
              {
                // Build disk.
                PhysicalDrive physicalDrive = new PhysicalDrive()
                {
                  blockCount = (ulong)managementObject.GetPropertyValue("TotalSectors"),
                  blockSize = (uint)managementObject.GetPropertyValue("BytesPerSector"),
                  deviceId = ((string)managementObject.GetPropertyValue("DeviceID")).Trim(),
                  firmwareRevision = ((string)managementObject.GetPropertyValue("FirmwareRevision"))?.Trim(),
                  index = (uint)managementObject.GetPropertyValue("Index"),
                  model = ((string)managementObject.GetPropertyValue("Model"))?.Trim(),
                  serialNumber = ((string)managementObject.GetPropertyValue("SerialNumber"))?.Trim(),
                  size = (ulong)managementObject.GetPropertyValue("Size")
                };

                physicalDrives.Add(physicalDrive);
              }
              catch { }
              finally
              {
                // The object is disposed here and again at the end of the using. Exceptions from
                // this explicit call are discarded.
                try { managementObject.Dispose(); } catch { }
              }
        }

        // Make it sorted by device id.
        physicalDrives.Sort((x, y) => x.deviceId.CompareTo(y.deviceId));
      }
      catch { }

      // Get physical drives from MSFT_PhysicalDisk since Win2008 or Win7.
      // https://powershell.org/forums/topic/discrepancy-between-win32_diskdrive-and-msft_physicaldisk/
      try
      {
        // This reads a separate namespace. Where it is unavailable, the whole step is skipped and
        // drives keep mediaType and spindleSpeed at 0.
        using ( ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"\\.\root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk") )
          foreach ( ManagementObject managementObject in searcher.Get() )
            using ( managementObject )
              try
              {
                string deviceId = ((string)managementObject.GetPropertyValue("DeviceID")).Trim();
                ushort mediaType = (ushort)managementObject.GetPropertyValue("MediaType");
                uint spindleSpeed = (uint)managementObject.GetPropertyValue("SpindleSpeed");

                // MSFT_PhysicalDisk reports the disk number as a string DeviceID, which is matched
                // against Index. For example, "0" matches the drive with index 0.
                PhysicalDrive physicalDrive = physicalDrives.Find((i) => { return i.index.ToString() == deviceId; });
                if ( physicalDrive != null )
                {
                  physicalDrive.mediaType = mediaType;
                  physicalDrive.spindleSpeed = spindleSpeed;
                }
              }
              catch { }
              finally
              {
                try { managementObject.Dispose(); } catch { }
              }
      }
      catch { }

      // Get physical drive partitions.
      try
      {
        using ( ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskPartition") ) // Win32_DiskPartition is not on CIMOM 1.1.3, but still works.
        {
          foreach ( ManagementObject managementObject in searcher.Get() )
            using ( managementObject )
              try
              {
                // Build partition.
                Partition partition = new Partition()
                {
                  deviceId = ((string)managementObject.GetPropertyValue("DeviceID")).Trim(),
                  index = (uint)managementObject.GetPropertyValue("Index"),
                  isBootable = (bool)managementObject.GetPropertyValue("BootPartition"),
                  physicalDriveIndex = (uint)managementObject.GetPropertyValue("DiskIndex"),
                  size = (ulong)managementObject.GetPropertyValue("Size"),
                  type = ((string)managementObject.GetPropertyValue("Type"))?.Trim()
                };

                // Add partition to appropriate physical disk.
                partition.physicalDrive = physicalDrives.Find((i) => { return i.index == partition.physicalDriveIndex; });
                // Partitions whose DiskIndex matches no known drive are dropped.
                partition.physicalDrive?.partitions.Add(partition);
              }
              catch { }
              finally
              {
                try { managementObject.Dispose(); } catch { }
              }
        }

        // Make it sorted by index.
        foreach ( PhysicalDrive physicalDrive in physicalDrives )
          physicalDrive.partitions.Sort((x, y) =>
          {
            // The uint subtraction wraps, and the cast back to int restores the sign as long as
            // the indexes differ by less than 2^31. For example, 1 - 2 gives 4294967295, which
            // becomes -1. The size matching below relies on this order.
            return (int)(x.index - y.index);
          });
      }
      catch { }

      // Let's parse all this directly from disk.
      foreach ( PhysicalDrive physicalDrive in physicalDrives )
      {
        // Create memory disk from real HDD.
        wDiskPartition diskPartition = new wDiskPartition();
        // A null result from parse is taken as success. Otherwise the WMI partitions stay in place
        // and partitionsParsedDirectly remains false.
        if ( diskPartition.parse(@"\\.\PhysicalDrive" + physicalDrive.index) == null )
        {
          // Store disk partition to physicalDrive.
          physicalDrive.diskPartition = diskPartition;
          physicalDrive.partitionType = diskPartition.partitionType;

          // Let's build our own partitions!
          List<Partition> partitions = new List<Partition>();
          // Partition indexes follow table entry positions, starting at 0. Size is block count
          // times block size; for example, 204800 blocks of 512 bytes give 104857600 bytes.
          for ( uint partitionTableEntryIndex = 0; partitionTableEntryIndex < diskPartition.partitionTableEntries.Count; partitionTableEntryIndex++ )
          {
            // Get partition table entry.
            wDiskPartition.PartitionTableEntry partitionTableEntry = diskPartition.partitionTableEntries[Convert.ToInt32(partitionTableEntryIndex)];

            // Create partition.
            Partition partition = new Partition() {
              index = partitionTableEntryIndex,
              physicalDrive = physicalDrive,
              physicalDriveIndex = physicalDrive.index,
              size = partitionTableEntry.logicalBlockCount * diskPartition.blockSize
            };

            // Fill specific attributes for MBR.
            if ( partitionTableEntry.mbrPartitionTableEntry != null )
            {
              partition.isBootable = partitionTableEntry.mbrPartitionTableEntry.bootableFlag != 0;
              partition.type = "MBR";
            }

            // Fill specific attributes for GPT
            else if ( partitionTableEntry.gptPartitionTableEntry != null )
            {
              // For GPT entries, isBootable is true only when the type GUID equals this fixed
              // 16-byte value, compared in on-disk byte order.
              partition.isBootable = 
                partitionTableEntry.gptPartitionTableEntry.partitionTypeGUID.SequenceEqual(
                  new byte[] { 
                    0x28, 0x73, 0x2A, 0xC1, 0x1F, 0xF8, 0xD2, 0x11, 0xBA, 0x4B, 0x00, 0xA0, 0xC9, 0x3E, 0xC9, 0x3b
                  }
                );
              partition.type = "GPT: " + partitionTableEntry.gptPartitionTableEntry.partitionNameStr;
            }

            // Add to list.
            partitions.Add(partition);
          }

          // Now detect names for patrtitions.
          int partitionIndex = 0;
          // WMI device ids are carried over by walking both lists in order. The WMI cursor
          // advances only on an equal size, so an entry without a counterpart gets no deviceId
          // while later entries can still match. For example, parsed sizes A, B, C against WMI
          // sizes A, C give ids to the first and third entries only.
          foreach ( Partition partition in partitions )
          {
            // Assign device id from ids in loop.
            if ( partitionIndex < physicalDrive.partitions.Count )
            {
              if ( partition.size == physicalDrive.partitions[partitionIndex].size )
              {
                partition.deviceId = physicalDrive.partitions[partitionIndex].deviceId;
                partitionIndex++;
              }
            }
          }

          // Store generated partitions into physical drive.
          physicalDrive.partitions = partitions;
          // Volume linking below only accepts drives with this flag set.
          physicalDrive.partitionsParsedDirectly = true;
        }
      }

      // Volumes - https://stackoverflow.com/questions/11046567/mapping-a-dos-device-link-name-to-a-volume
      {
        // 260 characters hold a volume GUID path such as \\?\Volume{X}\ with room to spare.
        StringBuilder volumeSb = new StringBuilder(260);

        // List all volumes.
        IntPtr hFindVolumeHandle = FindFirstVolumeW(volumeSb, volumeSb.Capacity);
        if ( hFindVolumeHandle != wImport.INVALID_HANDLE_VALUE )
        {
          do
          {
            // Create new volume.
            Volume volume = new Volume();

            // Get volume name.
            volume.volumeName = volumeSb.ToString();

            // Get dos names.
            string dosNames = new string('\0', 1024);
            // On success the buffer holds names separated by '\0' and ends with an empty name, for
            // example "C:\", '\0', "D:\mnt\", '\0', '\0'. The loop stops at the empty name or at
            // retLen. A failed call leaves dosNames empty.
            if ( GetVolumePathNamesForVolumeNameW(volume.volumeName, dosNames, dosNames.Length, out int retLen) )
            {
              for ( int index = 0; index < retLen; )
              {
                // I do not know why, but sometimes message is not null terminated and my application accesses memory out of bounds... .
                if ( dosNames[index] == 0 )
                  break;

                // Store dos name into volume.
                int dosNameEnd = dosNames.IndexOf('\0', index);
                // If no terminator follows, the last name runs to the end of the buffer.
                if ( dosNameEnd < 0 )
                  dosNameEnd = dosNames.Length;
                string dosName = dosNames.Substring(index, dosNameEnd - index);
                volume.dosNames.Add(dosName);

                // Go to next dos name.
                index += dosName.Length + 1;
              }
            }

            // Get device name.
            {
              // Replace \\?\Volume{EB93EE18-F246-47D8-B22B-8BB9229E2629}\  ->  \\?\Volume{EB93EE18-F246-47D8-B22B-8BB9229E2629
              if ( volume.volumeName.Length >= 6 && volume.volumeName.StartsWith(@"\\?\") && volume.volumeName.EndsWith(@"\") )
              {
                // QueryDosDevice takes the name without the \\?\ prefix and the trailing
                // backslash, so "\\?\Volume{X}\" becomes "Volume{X}". The length check keeps the
                // substring length at least 1.
                string deviceName = volume.volumeName.Substring(@"\\?\".Length, volume.volumeName.Length - @"\\?\".Length - 1);
                StringBuilder targetPath = new StringBuilder(260);
                if ( QueryDosDeviceW(deviceName, targetPath, targetPath.Capacity) > 0 )
                  volume.deviceName = targetPath.ToString();
              }
            }

            // Get physical drive and partition with direct IOCTL.
            if ( volume.deviceName != null )
            {
              // Create handle for volume.
              IntPtr hVolume = CreateFileW(volume.deviceName.Replace(@"\Device\", @"\\.\"), 0, 0, IntPtr.Zero, wImport.OPEN_EXISTING, 0, IntPtr.Zero);
              // The device name was turned into a Win32 device path, so \Device\HarddiskVolume2
              // opens as \\.\HarddiskVolume2. Zero access rights are enough for the device-number
              // query.
              if ( hVolume != wImport.INVALID_HANDLE_VALUE )
              {
                // Allocate STORAGE_DEVICE_NUMBER.
                int deviceNumberBytesLength = Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER));
                IntPtr deviceNumberBytes = Marshal.AllocHGlobal(deviceNumberBytesLength);

                // Get physicalDriveIndex and position (partition index).
                if ( DeviceIoControl(hVolume, wImport.IOCTL_STORAGE_GET_DEVICE_NUMBER, IntPtr.Zero, 0, deviceNumberBytes, Convert.ToUInt32(deviceNumberBytesLength), out uint bytesReturned, IntPtr.Zero) )
                {
                  // Do marshaling.
                  STORAGE_DEVICE_NUMBER volumeInfo = (STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(deviceNumberBytes, typeof(STORAGE_DEVICE_NUMBER));

                  // Get associated physical drive.
                  PhysicalDrive physicalDrive = physicalDrives.Find((i) => { return i.index == volumeInfo.deviceNumber; });
                  // Only drives with directly parsed partitions take part in this linking.
                  if ( physicalDrive != null && physicalDrive.partitionsParsedDirectly )
                  {
                    // Get partition.
                    Partition partition = physicalDrive.partitions.Find((i) => { return (i.index + 1) == volumeInfo.partitionNumber; });
                    // The IOCTL partition number starts at 1 while Partition.index starts at 0,
                    // hence index + 1. A partition keeps the first volume found; later volumes on
                    // the same partition stay without a partition.
                    if ( partition != null && partition.volume == null )
                    {
                      // All three objects in place, set their references to them!
                      volume.partition = partition;
                      partition.volume = volume;
                    }
                  }
                }

                // Free immediatelly.
                Marshal.FreeHGlobal(deviceNumberBytes);
                // The unmanaged buffer and the volume handle are released inside the loop, before
                // the next volume is queried.
                CloseHandle(hVolume);
              }
            }
          }
          while ( FindNextVolumeW(hFindVolumeHandle, volumeSb, volumeSb.Capacity) );

          // Close find.
          FindVolumeClose(hFindVolumeHandle);
        }
      }

      // Get partitions association - MSDN: Partition.CIM_LogicalDiskBasedOnPartition
      List<Tuple<string, string>> partitionAssociations = new List<Tuple<string, string>>();
      // All associations are collected first because each logical drive below is checked against
      // every one of them. This step must run after the partitions have their deviceIds.
      try
      {
        // https://docs.microsoft.com/en-us/windows/desktop/CIMWin32Prov/win32-logicaldisktopartition
        using ( ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDiskToPartition") ) // Win32_LogicalDiskToPartition is not on CIMOM 1.1.3, but still works.
          foreach ( ManagementObject managementObject in searcher.Get() )
            using ( managementObject )
              try
              {
                // Store it temporary, we will assign it to physical drives and partitions and logical drives later when they will be all read.
                string antecedent = ((string)managementObject.GetPropertyValue("Antecedent")).Trim();
                // Both values are WMI object paths with the key in quotes, for example
                // Win32_DiskPartition.DeviceID="Disk #0, Partition #1" and
                // Win32_LogicalDisk.DeviceID="C:".
                string dependent = ((string)managementObject.GetPropertyValue("Dependent")).Trim();
                partitionAssociations.Add(Tuple.Create(antecedent, dependent));
              }
              catch { }
              finally
              {
                try { managementObject.Dispose(); } catch { }
              }
      }
      catch { }

      // Get logical drives - MSDN: Partition.CIM_LogicalDiskBasedOnPartition
      try
      {
        using ( ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk") ) // Win32_LogicalDisk is not on CIMOM 1.1.3, but still works.
        {
          foreach ( ManagementObject managementObject in searcher.Get() )
            using ( managementObject )
              try
              {
                // Build logical drive.
                LogicalDrive logicalDrive = new LogicalDrive()
                {
                  deviceId = ((string)managementObject.GetPropertyValue("DeviceID")).Trim(),
                  driveType = (uint)managementObject.GetPropertyValue("DriveType"),
                  fileSystem = ((string)managementObject.GetPropertyValue("FileSystem"))?.Trim(),
                  mediaType = (uint?)managementObject.GetPropertyValue("MediaType"),
                  volumeName = ((string)managementObject.GetPropertyValue("VolumeName"))?.Trim()
                };

                // Find first matching between this logical drive and partition.
                foreach ( Tuple<string, string> partitionAssociation in partitionAssociations )
                {
                  // Found right logical drive for this partition?
                  if ( partitionAssociation.Item2.Contains("\"" + logicalDrive.deviceId + "\"") )
                  {
                    // Find parent partition based on device id.
                    foreach ( PhysicalDrive physicalDrive in physicalDrives )
                    {
                      // Try to find appropriate partition of this physical HDD.
                      foreach ( Partition partition in physicalDrive.partitions )
                      {
                        // Found partition for this logical drive?
                        if ( partitionAssociation.Item1.Contains("\"" + partition.deviceId + "\"") )
                        {
                          // Assign partition to logical drive and logical drive to partition.
                          logicalDrive.partition = partition;
                          // Matching includes the quotes, so "Disk #0, Partition #1" does not
                          // match inside "Disk #0, Partition #10". The scan does not stop at a
                          // match, so if several partitions match, the last one wins.
                          partition.logicalDrive = logicalDrive;
                        }
                      }
                    }
                  }
                }
              }
              catch { }
              finally
              {
                try { managementObject.Dispose(); } catch { }
              }
        }
      }
      catch { }

      // Every WMI step swallows its exceptions, so the list can come back empty or partly filled
      // instead of raising an error.
      return physicalDrives;
    }

    /// <summary>
    /// Returns output of function getPhysicalDrives as formatted string.
    /// </summary>
    public static string toString(List<PhysicalDrive> physicalDrives)
    {
      StringBuilder sb = new StringBuilder();

      foreach ( PhysicalDrive physicalDrive in physicalDrives )
      {
        // Drives are separated by CRLF with no trailing newline. Each partition follows on its own
        // line, indented by a tab.
        if ( sb.Length > 0 ) // If there was PhysicalDrive before, then add new line first.
          sb.Append("\r\n");
        sb.Append(physicalDrive.ToString());
        foreach ( Partition partition in physicalDrive.partitions )
        {
          sb.Append("\r\n\t");
          sb.Append(partition.ToString());
        }
      }

      return sb.ToString();
    }
  }
}
