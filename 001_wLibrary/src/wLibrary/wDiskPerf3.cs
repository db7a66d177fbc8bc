using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace wLibrary
{
	/// <summary>
	/// Disk counters of one drive letter through IOCTL_DISK_PERFORMANCE, one handle per extent of
	/// the volume (a spanned or mirrored volume has several). The counters must be enabled with
	/// "diskperf -y" first.
	/// </summary>
	public class wDiskPerf3 : IDisposable
	{
		public class Data
		{
			/// <summary>
			/// Percent of the time since the last refresh that the disk was idle, 0 to 100; 100
			/// until two readings exist.
			/// </summary>
			public int idleTime;
			/// <summary>
			/// Requests outstanding at the moment of the reading.
			/// </summary>
			public int queueLength;
		}

		public wImport.DISK_EXTENT[] diskExtents;
		public char drive;
		/// <summary>
		/// Aligned with diskExtents; IntPtr.Zero where the disk could not be opened.
		/// </summary>
		public IntPtr[] hFiles;
		public Data[] lastDatas;
		public wImport.DISK_PERFORMANCE[] lastDiskPerformances;

		/// <summary>
		/// Maps each present disk's number to its device interface path, which openDisk opens.
		/// Null when the disks cannot be enumerated.
		/// </summary>
		public static SortedDictionary<int, string> getDiskIndexToInterfaceNameMap()
		{
			Guid guid = wImport.GUID_DEVINTERFACE_DISK;
			IntPtr devInfo = wImport.SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, wImport.DIGCF_PRESENT | wImport.DIGCF_DEVICEINTERFACE);
			if (devInfo == wImport.INVALID_HANDLE_VALUE)
				return null;

			try
			{
				var map = new SortedDictionary<int, string>();
				var interfaceData = new wImport.SP_DEVICE_INTERFACE_DATA();
				interfaceData.cbSize = Marshal.SizeOf(typeof(wImport.SP_DEVICE_INTERFACE_DATA));

				for (uint i = 0; wImport.SetupDiEnumDeviceInterfaces(devInfo, IntPtr.Zero, ref guid, i, ref interfaceData); i++)
				{
					uint requiredSize;
					wImport.SetupDiGetDeviceInterfaceDetailW(devInfo, ref interfaceData, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);
					if (requiredSize == 0)
						continue;

					IntPtr detail = Marshal.AllocHGlobal((int)requiredSize);
					try
					{
						// cbSize is the size of the fixed part: a DWORD and one WCHAR, padded to 8
						// bytes on 64-bit Windows and packed to 6 on 32-bit.
						Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
						if (!wImport.SetupDiGetDeviceInterfaceDetailW(devInfo, ref interfaceData, detail, requiredSize, out requiredSize, IntPtr.Zero))
							continue;

						string devicePath = Marshal.PtrToStringUni(new IntPtr(detail.ToInt64() + 4));
						int diskNumber = getDiskNumber(devicePath);
						if (diskNumber >= 0)
							map[diskNumber] = devicePath;
					}
					finally
					{
						Marshal.FreeHGlobal(detail);
					}
				}

				return map;
			}
			finally
			{
				wImport.SetupDiDestroyDeviceInfoList(devInfo);
			}
		}

		static int getDiskNumber(string devicePath)
		{
			IntPtr hFile = openDisk(devicePath);
			if (hFile == IntPtr.Zero)
				return -1;

			try
			{
				wImport.STORAGE_DEVICE_NUMBER number;
				uint returned;
				if (!wImport.DeviceIoControl(hFile, wImport.IOCTL_STORAGE_GET_DEVICE_NUMBER, IntPtr.Zero, 0, out number, (uint)Marshal.SizeOf(typeof(wImport.STORAGE_DEVICE_NUMBER)), out returned, IntPtr.Zero))
					return -1;

				return (int)number.DeviceNumber;
			}
			finally
			{
				wImport.CloseHandle(hFile);
			}
		}

		/// <summary>
		/// The disks the volume of a drive letter lies on, e.g. 'C'. Null on failure.
		/// </summary>
		public static wImport.DISK_EXTENT[] getDiskExtents(char drive)
		{
			IntPtr hVolume = openDisk($@"\\.\{drive}:");
			if (hVolume == IntPtr.Zero)
				return null;

			int extentSize = Marshal.SizeOf(typeof(wImport.DISK_EXTENT));
			// VOLUME_DISK_EXTENTS: a DWORD count, then the extents from offset 8. The buffer grows
			// while the volume has more extents than fit.
			int bufferSize = 8 + extentSize * 4;
			try
			{
				while (true)
				{
					IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
					try
					{
						uint returned;
						if (wImport.DeviceIoControl(hVolume, wImport.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, IntPtr.Zero, 0, buffer, (uint)bufferSize, out returned, IntPtr.Zero))
						{
							var extents = new wImport.DISK_EXTENT[Marshal.ReadInt32(buffer)];
							for (int i = 0; i < extents.Length; i++)
								extents[i] = (wImport.DISK_EXTENT)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + 8 + i * extentSize), typeof(wImport.DISK_EXTENT));
							return extents;
						}

						int needed = 8 + extentSize * Marshal.ReadInt32(buffer);
						if (Marshal.GetLastWin32Error() != wImport.ERROR_MORE_DATA || needed <= bufferSize)
							return null;

						bufferSize = needed;
					}
					finally
					{
						Marshal.FreeHGlobal(buffer);
					}
				}
			}
			finally
			{
				wImport.CloseHandle(hVolume);
			}
		}

		/// <summary>
		/// Opens a disk or volume for queries only (no read or write access is needed for the
		/// counters). IntPtr.Zero on failure.
		/// </summary>
		public static IntPtr openDisk(string diskInterfaceName)
		{
			IntPtr hFile = wImport.CreateFileW(diskInterfaceName, 0, wImport.FILE_SHARE_READ | wImport.FILE_SHARE_WRITE, IntPtr.Zero, wImport.OPEN_EXISTING, 0, IntPtr.Zero);
			return hFile == wImport.INVALID_HANDLE_VALUE ? IntPtr.Zero : hFile;
		}

		/// <summary>
		/// Reads every extent's counters and replaces lastDatas[i] with the idle percent since the
		/// previous reading and the current queue depth. An extent whose handle or query fails
		/// keeps a Data of 100% idle and queue 0, so lastDatas never holds null after this.
		/// </summary>
		public void refresh()
		{
			for (int i = 0; i < hFiles.Length; i++)
			{
				var data = new Data { idleTime = 100 };

				wImport.DISK_PERFORMANCE perf;
				uint returned;
				if (hFiles[i] != IntPtr.Zero
					&& wImport.DeviceIoControl(hFiles[i], wImport.IOCTL_DISK_PERFORMANCE, IntPtr.Zero, 0, out perf, (uint)Marshal.SizeOf(typeof(wImport.DISK_PERFORMANCE)), out returned, IntPtr.Zero))
				{
					var last = lastDiskPerformances[i];
					long elapsed = perf.QueryTime - last.QueryTime;
					if (last.QueryTime != 0 && elapsed > 0)
						data.idleTime = (int)Math.Max(0, Math.Min(100, (perf.IdleTime - last.IdleTime) * 100 / elapsed));

					data.queueLength = (int)perf.QueueDepth;
					lastDiskPerformances[i] = perf;
				}

				lastDatas[i] = data;
			}
		}

		public void Dispose()
		{
			if (hFiles == null)
				return;

			for (int i = 0; i < hFiles.Length; i++)
			{
				if (hFiles[i] != IntPtr.Zero)
				{
					wImport.CloseHandle(hFiles[i]);
					hFiles[i] = IntPtr.Zero;
				}
			}
		}
	}
}
