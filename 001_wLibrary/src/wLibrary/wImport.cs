/*
 * Holds the Win32 constants, structure layouts and P/Invoke signatures the library calls, plus
 * helpers that turn IP Helper tables into lists. The structures mirror native layouts field by
 * field with sequential layout, so their order, types and fixed array sizes decide every offset
 * the native code reads or writes. getIfTable2 and getIpInterfaceTable each fetch a table the OS
 * allocates, copy its rows out through readMibTable, and free it with FreeMibTable whether or not
 * the copy succeeds. DEVMODE also sorts display modes best first.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace wLibrary
{
	/// <summary>
	/// Win32 declarations shared by the library: display settings, firmware variables, memory,
	/// power, disk I/O control and the IP Helper interface tables.
	/// </summary>
	public static class wImport
	{
		/// <summary>
		/// Passed as iModeNum to EnumDisplaySettingsW to read the mode now in use instead of the
		/// mode at an index.
		/// </summary>
		public const int ENUM_CURRENT_SETTINGS = -1;
		/// <summary>
		/// ChangeDisplaySettingsExW flag that makes the named display the primary one.
		/// </summary>
		public const uint CDS_SET_PRIMARY = 0x00000010;

		public const uint GENERIC_READ = 0x80000000;
		public const uint FILE_SHARE_READ = 0x00000001;
		public const uint FILE_SHARE_WRITE = 0x00000002;
		public const uint OPEN_EXISTING = 3;
		/// <summary>
		/// -1 sign-extends to all bits set at either pointer size, the value CreateFileW and
		/// SetupDiGetClassDevsW return on failure.
		/// </summary>
		public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		public const uint IOCTL_DISK_PERFORMANCE = 0x00070020;
		public const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;
		public const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
		/// <summary>
		/// getDiskExtents grows its buffer and retries only when DeviceIoControl fails with this
		/// code.
		/// </summary>
		public const int ERROR_MORE_DATA = 234;

		/// <summary>
		/// SetupDiGetClassDevsW flags: only devices present now, with the GUID read as a device
		/// interface class.
		/// </summary>
		public const uint DIGCF_PRESENT = 0x00000002;
		public const uint DIGCF_DEVICEINTERFACE = 0x00000010;
		public static readonly Guid GUID_DEVINTERFACE_DISK = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");

		/// <summary>
		/// Bits of DISPLAY_DEVICEW.StateFlags; several can be set at once, so test them with a
		/// bitwise and.
		/// </summary>
		[Flags]
		public enum DISPLAY_DEVICE_STATE_FLAG : uint
		{
			ACTIVE = 0x00000001,
			PRIMARY_DEVICE = 0x00000004
		}

		/// <summary>
		/// Bits of DEVMODE.dmFields.
		/// </summary>
		public static class DM
		{
			/// <summary>
			/// Set in dmFields to tell ChangeDisplaySettingsExW which DEVMODE members to apply;
			/// members whose bit is clear are ignored.
			/// </summary>
			public const int POSITION = 0x00000020;
			public const int BITSPERPEL = 0x00040000;
			public const int PELSWIDTH = 0x00080000;
			public const int PELSHEIGHT = 0x00100000;
			public const int DISPLAYFREQUENCY = 0x00400000;
		}

		/// <summary>
		/// DEVMODEW with the display member of its union. Sorting puts the best mode first: larger
		/// width, then height, colour depth and frequency.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DEVMODE : IComparable<DEVMODE>
		{
			/// <summary>
			/// ByValTStr with the Unicode charset lays out 32 WCHARs, 64 bytes, in line as the
			/// native array.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string dmDeviceName;
			public short dmSpecVersion;
			public short dmDriverVersion;
			/// <summary>
			/// The API reads dmSize to learn how large a DEVMODE it was given.
			/// </summary>
			public short dmSize;
			public short dmDriverExtra;
			public int dmFields;
			/// <summary>
			/// dmPositionX through dmDisplayFixedOutput take the display branch of the native
			/// union, the bytes that printers use for paper settings.
			/// </summary>
			public int dmPositionX;
			public int dmPositionY;
			public int dmDisplayOrientation;
			public int dmDisplayFixedOutput;
			public short dmColor;
			public short dmDuplex;
			public short dmYResolution;
			public short dmTTOption;
			public short dmCollate;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string dmFormName;
			/// <summary>
			/// Sequential layout pads two bytes after this short so dmBitsPerPel lands on a 4-byte
			/// boundary, as in the native struct.
			/// </summary>
			public short dmLogPixels;
			public int dmBitsPerPel;
			public int dmPelsWidth;
			public int dmPelsHeight;
			public int dmDisplayFlags;
			public int dmDisplayFrequency;
			public int dmICMMethod;
			public int dmICMIntent;
			public int dmMediaType;
			public int dmDitherType;
			public int dmReserved1;
			public int dmReserved2;
			public int dmPanningWidth;
			public int dmPanningHeight;

			/// <summary>
			/// Each comparison is reversed, that against this, to sort descending: with widths 1920
			/// and 2560, 2560.CompareTo(1920) is positive, so the 2560 mode sorts first. Equal
			/// width, height and depth leave frequency to decide, 144 Hz before 60; all four equal
			/// gives 0.
			/// </summary>
			public int CompareTo(DEVMODE that)
			{
				if (dmPelsWidth != that.dmPelsWidth)
					return that.dmPelsWidth.CompareTo(dmPelsWidth);

				if (dmPelsHeight != that.dmPelsHeight)
					return that.dmPelsHeight.CompareTo(dmPelsHeight);

				if (dmBitsPerPel != that.dmBitsPerPel)
					return that.dmBitsPerPel.CompareTo(dmBitsPerPel);

				return that.dmDisplayFrequency.CompareTo(dmDisplayFrequency);
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DISPLAY_DEVICEW
		{
			/// <summary>
			/// Set to the struct's marshalled size before EnumDisplayDevicesW is called.
			/// </summary>
			public int cb;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string DeviceName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceString;
			public DISPLAY_DEVICE_STATE_FLAG StateFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceID;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceKey;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct POINT
		{
			public int x;
			public int y;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct MONITORINFOEXW
		{
			/// <summary>
			/// Set to the size of this EX struct so GetMonitorInfoW also fills szDevice; rcWork is
			/// rcMonitor less the taskbar and docked bars.
			/// </summary>
			public int cbSize;
			public RECT rcMonitor;
			public RECT rcWork;
			public uint dwFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string szDevice;
		}

		/// <summary>
		/// A class, so it is passed by reference and read back after the call; dwLength is set
		/// here as the API requires.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class MEMORYSTATUSEX
		{
			public uint dwLength;
			/// <summary>
			/// Percent of physical memory in use, 0 to 100.
			/// </summary>
			public uint dwMemoryLoad;
			public ulong ullTotalPhys;
			public ulong ullAvailPhys;
			public ulong ullTotalPageFile;
			public ulong ullAvailPageFile;
			public ulong ullTotalVirtual;
			public ulong ullAvailVirtual;
			public ulong ullAvailExtendedVirtual;

			public MEMORYSTATUSEX()
			{
				dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
			}
		}

		/// <summary>
		/// IdleTime and QueryTime count in 100 ns units.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DISK_PERFORMANCE
		{
			public long BytesRead;
			public long BytesWritten;
			public long ReadTime;
			public long WriteTime;
			/// <summary>
			/// wDiskPerf3 divides the change in IdleTime by the change in QueryTime: IdleTime up 7
			/// 500 000 while QueryTime rose 10 000 000 gives 75 percent idle.
			/// </summary>
			public long IdleTime;
			public uint ReadCount;
			public uint WriteCount;
			/// <summary>
			/// Requests outstanding at the moment of the query; refresh reports it as read, not as
			/// a difference.
			/// </summary>
			public uint QueueDepth;
			public uint SplitCount;
			public long QueryTime;
			public uint StorageDeviceNumber;
			/// <summary>
			/// Eight WCHARs in line.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
			public string StorageManagerName;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct DISK_EXTENT
		{
			/// <summary>
			/// Sequential layout pads four bytes after this int, putting StartingOffset at 8 and
			/// making the struct 24 bytes, the stride getDiskExtents uses; its first buffer is 8 +
			/// 24 × 4 = 104 bytes.
			/// </summary>
			public int DiskNumber;
			public long StartingOffset;
			public long ExtentLength;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct STORAGE_DEVICE_NUMBER
		{
			public uint DeviceType;
			/// <summary>
			/// getDiskIndexToInterfaceNameMap keys its map by this number, which matches
			/// DISK_EXTENT.DiskNumber.
			/// </summary>
			public uint DeviceNumber;
			public uint PartitionNumber;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SP_DEVICE_INTERFACE_DATA
		{
			/// <summary>
			/// Must equal Marshal.SizeOf of this struct before SetupDiEnumDeviceInterfaces: 4 + 16
			/// + 4 + 4 = 28 on 32-bit, and 32 on 64-bit, where the 8-byte Reserved is aligned to
			/// offset 24.
			/// </summary>
			public int cbSize;
			public Guid InterfaceClassGuid;
			public uint Flags;
			public IntPtr Reserved;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct MIB_IF_ROW2
		{
			/// <summary>
			/// The native NET_LUID union read as one 64-bit value.
			/// </summary>
			public ulong InterfaceLuid;
			public uint InterfaceIndex;
			public Guid InterfaceGuid;
			/// <summary>
			/// 257 WCHARs in line for each of the two strings.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			public string Alias;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			public string Description;
			/// <summary>
			/// Only this many leading bytes of the two 32-byte address arrays hold the address.
			/// </summary>
			public int PhysicalAddressLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public byte[] PhysicalAddress;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public byte[] PermanentPhysicalAddress;
			public uint Mtu;
			public uint Type;
			public uint TunnelType;
			public uint MediaType;
			public uint PhysicalMediumType;
			public uint AccessType;
			public uint DirectionType;
			/// <summary>
			/// Bit field: HardwareInterface, FilterInterface, ConnectorPresent, NotAuthenticated,
			/// NotMediaConnected, Paused, LowPower, EndPointInterface from bit 0 up.
			/// </summary>
			public byte InterfaceAndOperStatusFlags;
			/// <summary>
			/// Sequential layout pads three bytes after the flags byte so OperStatus stays 4-byte
			/// aligned.
			/// </summary>
			public uint OperStatus;
			public uint AdminStatus;
			public uint MediaConnectState;
			public Guid NetworkGuid;
			public uint ConnectionType;
			/// <summary>
			/// Link speeds are in bits per second; the octet counters count bytes.
			/// </summary>
			public ulong TransmitLinkSpeed;
			public ulong ReceiveLinkSpeed;
			public ulong InOctets;
			public ulong InUcastPkts;
			public ulong InNUcastPkts;
			public ulong InDiscards;
			public ulong InErrors;
			public ulong InUnknownProtos;
			public ulong InUcastOctets;
			public ulong InMulticastOctets;
			public ulong InBroadcastOctets;
			public ulong OutOctets;
			public ulong OutUcastPkts;
			public ulong OutNUcastPkts;
			public ulong OutDiscards;
			public ulong OutErrors;
			public ulong OutUcastOctets;
			public ulong OutMulticastOctets;
			public ulong OutBroadcastOctets;
			public ulong OutQLen;

			/// <summary>
			/// Bit 1 and bit 4 of the flags byte, in the order listed above.
			/// </summary>
			public bool FilterInterface => (InterfaceAndOperStatusFlags & 0x02) != 0;
			public bool NotMediaConnected => (InterfaceAndOperStatusFlags & 0x10) != 0;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct MIB_IPINTERFACE_ROW
		{
			/// <summary>
			/// Filled from an AddressFamily cast to ushort; six bytes of padding follow so
			/// InterfaceLuid sits at offset 8.
			/// </summary>
			public ushort Family;
			public ulong InterfaceLuid;
			public uint InterfaceIndex;
			public uint MaxReassemblySize;
			public ulong InterfaceIdentifier;
			public uint MinRouterAdvertisementInterval;
			public uint MaxRouterAdvertisementInterval;
			/// <summary>
			/// These single bytes are native BOOLEANs: any nonzero value means true.
			/// </summary>
			public byte AdvertisingEnabled;
			public byte ForwardingEnabled;
			public byte WeakHostSend;
			public byte WeakHostReceive;
			public byte UseAutomaticMetric;
			public byte UseNeighborUnreachabilityDetection;
			public byte ManagedAddressConfigurationSupported;
			public byte OtherStatefulConfigurationSupported;
			public byte AdvertiseDefaultRoute;
			public int RouterDiscoveryBehavior;
			public uint DadTransmits;
			public uint BaseReachableTime;
			public uint RetransmitTime;
			public uint PathMtuDiscoveryTimeout;
			public int LinkLocalAddressBehavior;
			public uint LinkLocalAddressTimeout;
			/// <summary>
			/// One zone index per scope level, 16 in line.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public uint[] ZoneIndices;
			public uint SitePrefixLength;
			public uint Metric;
			public uint NlMtu;
			public byte Connected;
			public byte SupportsWakeUpPatterns;
			public byte SupportsNeighborDiscovery;
			public byte SupportsRouterDiscovery;
			public uint ReachableTime;
			public byte TransmitOffload;
			public byte ReceiveOffload;
			public byte DisableDefaultRoutes;
		}

		/// <summary>
		/// Call with iDevNum 0, 1, 2 and so on until it returns false to list every adapter, or
		/// pass an adapter name to list its monitors.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EnumDisplayDevicesW(string lpDevice, int iDevNum, ref DISPLAY_DEVICEW lpDisplayDevice, uint dwFlags);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EnumDisplaySettingsW(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

		/// <summary>
		/// Returns a DISP_CHANGE code; 0 means success.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern int ChangeDisplaySettingsExW(string lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

		/// <summary>
		/// The same function taking a pointer, so IntPtr.Zero can be passed to apply the settings
		/// staged in the registry.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
		public static extern int ChangeDisplaySettingsExW(string lpszDeviceName, IntPtr lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

		/// <summary>
		/// 96 means 100 percent scaling; 144 means 150 percent.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern uint GetDpiForSystem();

		/// <summary>
		/// POINT is passed by value; dwFlags picks what to return when no monitor contains the
		/// point.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFOEXW lpmi);

		/// <summary>
		/// Returns the number of bytes written, or 0 on failure with the error left for
		/// Marshal.GetLastWin32Error; the caller needs the system environment privilege enabled.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern uint GetFirmwareEnvironmentVariableW(string lpName, string lpGuid, byte[] pBuffer, uint nSize);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetFirmwareEnvironmentVariableW(string lpName, string lpGuid, byte[] pValue, uint nSize);

		/// <summary>
		/// The class is passed by reference; [In, Out] copies the filled fields back into it.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

		/// <summary>
		/// Each value is a FILETIME read as one 64-bit count of 100 ns units; kernel time includes
		/// idle time.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);

		/// <summary>
		/// I1 because the native parameters and result are one-byte BOOLEANs, not 4-byte BOOLs.
		/// </summary>
		[DllImport("powrprof.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.I1)]
		public static extern bool SetSuspendState([MarshalAs(UnmanagedType.I1)] bool bHibernate, [MarshalAs(UnmanagedType.I1)] bool bForce, [MarshalAs(UnmanagedType.I1)] bool bWakeupEventsDisabled);

		/// <summary>
		/// dwDesiredAccess may be 0, which opens a device for queries such as the IOCTLs above
		/// without read or write rights.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool CloseHandle(IntPtr hObject);

		/// <summary>
		/// The overloads differ by output buffer: an out struct for fixed-size replies, an IntPtr
		/// for replies whose length varies, such as disk extents.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, out DISK_PERFORMANCE lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, out STORAGE_DEVICE_NUMBER lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr SetupDiGetClassDevsW(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

		[DllImport("setupapi.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData, ref Guid InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

		/// <summary>
		/// DeviceInterfaceDetailData points at an SP_DEVICE_INTERFACE_DETAIL_DATA_W: a DWORD cbSize
		/// followed by the NUL-terminated device path.
		/// </summary>
		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, IntPtr DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, out uint RequiredSize, IntPtr DeviceInfoData);

		[DllImport("setupapi.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

		/// <summary>
		/// The OS allocates the table, which must be released with FreeMibTable.
		/// </summary>
		[DllImport("iphlpapi.dll")]
		public static extern uint GetIfTable2(out IntPtr Table);

		[DllImport("iphlpapi.dll")]
		public static extern uint GetIpInterfaceTable(ushort Family, out IntPtr Table);

		[DllImport("iphlpapi.dll")]
		public static extern void FreeMibTable(IntPtr Memory);

		/// <summary>
		/// All interfaces of this machine. Throws Win32Exception when the table cannot be read.
		/// </summary>
		public static List<MIB_IF_ROW2> getIfTable2()
		{
			IntPtr table;
			uint error = GetIfTable2(out table);
			// A nonzero result is a Win32 error code; Win32Exception turns it into its system
			// message.
			if (error != 0)
				throw new System.ComponentModel.Win32Exception((int)error);

			try
			{
				return readMibTable<MIB_IF_ROW2>(table);
			}
			finally
			{
				// In finally so the table is freed even when copying a row throws.
				FreeMibTable(table);
			}
		}

		/// <summary>
		/// IP interfaces of one address family (Unspecified gives both IPv4 and IPv6). Throws
		/// Win32Exception when the table cannot be read.
		/// </summary>
		public static List<MIB_IPINTERFACE_ROW> getIpInterfaceTable(AddressFamily family)
		{
			IntPtr table;
			uint error = GetIpInterfaceTable((ushort)family, out table);
			if (error != 0)
				throw new System.ComponentModel.Win32Exception((int)error);

			try
			{
				return readMibTable<MIB_IPINTERFACE_ROW>(table);
			}
			finally
			{
				FreeMibTable(table);
			}
		}

		/// <summary>
		/// Reads a MIB_*_TABLE: a ULONG entry count, then the rows from offset 8, where their
		/// 8-byte alignment puts them on both 32- and 64-bit Windows.
		/// </summary>
		static List<T> readMibTable<T>(IntPtr table)
		{
			// The native count is a ULONG, read here as an int.
			int count = Marshal.ReadInt32(table);
			int rowSize = Marshal.SizeOf(typeof(T));
			var rows = new List<T>(count);
			// The long cast keeps i * rowSize from overflowing int before it is added to the
			// address; row i starts at table + 8 + i × rowSize.
			for (int i = 0; i < count; i++)
				rows.Add((T)Marshal.PtrToStructure(new IntPtr(table.ToInt64() + 8 + (long)i * rowSize), typeof(T)));
			return rows;
		}
	}
}
