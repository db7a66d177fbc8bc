/*
 * Wraps the BCD WMI provider, through the wBcdStore and wBcdObject helpers, to list, create, copy
 * and delete boot entries and to read or change boot manager settings such as timeout, default
 * entry and menu display. Every operation goes through the one shared impersonationScope and takes
 * an optional store file path that defaults to empty. The boot manager's display order is kept in
 * step with the entries: create and copy append the new id, delete removes it, and getStores
 * writes back a pruned list when listed ids cannot be opened. The static constructor builds names
 * for element types, and Store uses those names as keys when it turns an entry's elements into
 * nested dictionaries. Most public methods catch every exception and report failure as false or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

// https://docs.microsoft.com/en-us/previous-versions/windows/desktop/bcd/bcdstore

namespace wLibrary
{

	/// <summary>
	/// Static facade plus the nested Store and Stores types; it holds no per-instance state, so
	/// every call opens fresh store and object wrappers.
	/// </summary>
	public class wBcdEdit
	{

		/// <summary>
		/// Implicit values run from 0 to 8 in declaration order, and the ints are passed as device
		/// kinds to the set*DeviceElement calls, so reordering members changes what gets written.
		/// </summary>
		private enum DeviceType : int
		{
			None,
			BootDevice,
			PartitionDevice,
			FileDevice,
			RamdiskDevice,
			UnknownDevice,
			QualifiedPartition,
			LocateDevice,
			LocateExDevice,
		}

		/// <summary>
		/// Shifted left by 28 to form the class bits of an object type passed to createObject, e.g.
		/// Library (1) gives 0x10000000 and Device (3) gives 0x30000000.
		/// </summary>
		private enum ClassType : int
		{
			None,
			Library,
			Application,
			Device,
			SetupTemplate,
			OEM,
		}

		/// <summary>
		/// Declaration order must match bits 24 to 27 of an element type, which elementsToMap
		/// reads: Device=1, String=2, Object=3, ObjectList=4, Integer=5, Boolean=6, IntegerList=7.
		/// </summary>
		private enum FormatType : int
		{
			None,
			Device,
			String,
			Object,
			ObjectList,
			Integer,
			Boolean,
			IntegerList,
		}

		/// <summary>
		/// Element type codes; the text after the first underscore in each name becomes the key
		/// under which Store exposes that element, e.g. "DisplayBootMenu" or "WinPEMode".
		/// </summary>
		private enum ElementType : int
		{
			BcdBootMgrObjectList_DisplayOrder = 0x24000001,
			BcdBootMgrObjectList_BootSequence = 0x24000002,
			BcdBootMgrObject_DefaultObject = 0x23000003,
			BcdBootMgrInteger_Timeout = 0x25000004,
			BcdBootMgrBoolean_AttemptResume = 0x26000005,
			BcdBootMgrObject_ResumeObject = 0x23000006,
			BcdBootMgrObjectList_ToolsDisplayOrder = 0x24000010,
			BcdBootMgrBoolean_DisplayBootMenu = 0x26000020,
			BcdBootMgrBoolean_NoErrorDisplay = 0x26000021,
			BcdBootMgrDevice_BcdDevice = 0x21000022,
			BcdBootMgrString_BcdFilePath = 0x22000023,
			BcdBootMgrBoolean_ProcessCustomActionsFirst = 0x26000028,
			BcdBootMgrIntegerList_CustomActionsList = 0x27000030,
			BcdBootMgrBoolean_PersistBootSequence = 0x26000031,
			BcdDeviceInteger_RamdiskImageOffset = 0x35000001,
			BcdDeviceInteger_TftpClientPort = 0x35000002,
			BcdDeviceInteger_SdiDevice = 0x31000003,
			BcdDeviceInteger_SdiPath = 0x32000004,
			BcdDeviceInteger_RamdiskImageLength = 0x35000005,
			BcdDeviceBoolean_RamdiskExportAsCd = 0x36000006,
			BcdDeviceInteger_RamdiskTftpBlockSize = 0x36000007,
			BcdDeviceInteger_RamdiskTftpWindowSize = 0x36000008,
			BcdDeviceBoolean_RamdiskMulticastEnabled = 0x36000009,
			BcdDeviceBoolean_RamdiskMulticastTftpFallback = 0x3600000A,
			BcdDeviceBoolean_RamdiskTftpVarWindow = 0x3600000B,
			BcdLibraryDevice_ApplicationDevice = 0x11000001,
			BcdLibraryString_ApplicationPath = 0x12000002,
			BcdLibraryString_Description = 0x12000004,
			BcdLibraryString_PreferredLocale = 0x12000005,
			BcdLibraryObjectList_InheritedObjects = 0x14000006,
			BcdLibraryInteger_TruncatePhysicalMemory = 0x15000007,
			BcdLibraryObjectList_RecoverySequence = 0x14000008,
			BcdLibraryBoolean_AutoRecoveryEnabled = 0x16000009,
			BcdLibraryIntegerList_BadMemoryList = 0x1700000A,
			BcdLibraryBoolean_AllowBadMemoryAccess = 0x1600000B,
			BcdLibraryInteger_FirstMegabytePolicy = 0x1500000C,
			BcdLibraryInteger_RelocatePhysicalMemory = 0x1500000D,
			BcdLibraryInteger_AvoidLowPhysicalMemory = 0x1500000E,
			BcdLibraryBoolean_DebuggerEnabled = 0x16000010,
			BcdLibraryInteger_DebuggerType = 0x15000011,
			BcdLibraryInteger_SerialDebuggerPortAddress = 0x15000012,
			BcdLibraryInteger_SerialDebuggerPort = 0x15000013,
			BcdLibraryInteger_SerialDebuggerBaudRate = 0x15000014,
			BcdLibraryInteger_1394DebuggerChannel = 0x15000015,
			BcdLibraryString_UsbDebuggerTargetName = 0x12000016,
			BcdLibraryBoolean_DebuggerIgnoreUsermodeExceptions = 0x16000017,
			BcdLibraryInteger_DebuggerStartPolicy = 0x15000018,
			BcdLibraryString_DebuggerBusParameters = 0x12000019,
			BcdLibraryInteger_DebuggerNetHostIP = 0x1500001A,
			BcdLibraryInteger_DebuggerNetPort = 0x1500001B,
			BcdLibraryBoolean_DebuggerNetDhcp = 0x1600001C,
			BcdLibraryString_DebuggerNetKey = 0x1200001D,
			BcdLibraryBoolean_EmsEnabled = 0x16000020,
			BcdLibraryInteger_EmsPort = 0x15000022,
			BcdLibraryInteger_EmsBaudRate = 0x15000023,
			BcdLibraryString_LoadOptionsString = 0x12000030,
			BcdLibraryBoolean_DisplayAdvancedOptions = 0x16000040,
			BcdLibraryBoolean_DisplayOptionsEdit = 0x16000041,
			BcdLibraryDevice_BsdLogDevice = 0x11000043,
			BcdLibraryString_BsdLogPath = 0x12000044,
			BcdLibraryBoolean_GraphicsModeDisabled = 0x16000046,
			BcdLibraryInteger_ConfigAccessPolicy = 0x15000047,
			BcdLibraryBoolean_DisableIntegrityChecks = 0x16000048,
			BcdLibraryBoolean_AllowPrereleaseSignatures = 0x16000049,
			BcdLibraryString_FontPath = 0x1200004A,
			BcdLibraryInteger_SiPolicy = 0x1500004B,
			BcdLibraryInteger_FveBandId = 0x1500004C,
			BcdLibraryBoolean_ConsoleExtendedInput = 0x16000050,
			BcdLibraryInteger_GraphicsResolution = 0x15000052,
			BcdLibraryBoolean_RestartOnFailure = 0x16000053,
			BcdLibraryBoolean_GraphicsForceHighestMode = 0x16000054,
			BcdLibraryBoolean_IsolatedExecutionContext = 0x16000060,
			BcdLibraryInteger_BootUxDisplayMessage = 0x15000065,
			BcdLibraryInteger_BootUxDisplayMessageOverride = 0x15000066,
			BcdLibraryBoolean_BootUxLogoDisable = 0x16000067,
			BcdLibraryBoolean_BootUxTextDisable = 0x16000068,
			BcdLibraryBoolean_BootUxProgressDisable = 0x16000069,
			BcdLibraryBoolean_BootUxFadeDisable = 0x1600006A,
			BcdLibraryBoolean_BootUxReservePoolDebug = 0x1600006B,
			BcdLibraryBoolean_BootUxDisable = 0x1600006C,
			BcdLibraryBoolean_BootShutdownDisabled = 0x16000074,
			BcdLibraryIntegerList_AllowedInMemorySettings = 0x17000077,
			BcdLibraryBoolean_ForceFipsCrypto = 0x16000079,
			BcdMemDiagInteger_PassCount = 0x25000001,
			BcdMemDiagInteger_FailureCount = 0x25000003,
			BcdOSLoaderDevice_OSDevice = 0x21000001,
			BcdOSLoaderString_SystemRoot = 0x22000002,
			BcdOSLoaderObject_AssociatedResumeObject = 0x23000003,
			BcdOSLoaderBoolean_DetectKernelAndHal = 0x26000010,
			BcdOSLoaderString_KernelPath = 0x22000011,
			BcdOSLoaderString_HalPath = 0x22000012,
			BcdOSLoaderString_DbgTransportPath = 0x22000013,
			BcdOSLoaderInteger_NxPolicy = 0x25000020,
			BcdOSLoaderInteger_PAEPolicy = 0x25000021,
			BcdOSLoaderBoolean_WinPEMode = 0x26000022,
			BcdOSLoaderBoolean_DisableCrashAutoReboot = 0x26000024,
			BcdOSLoaderBoolean_UseLastGoodSettings = 0x26000025,
			BcdOSLoaderBoolean_AllowPrereleaseSignatures = 0x26000027,
			BcdOSLoaderBoolean_NoLowMemory = 0x26000030,
			BcdOSLoaderInteger_RemoveMemory = 0x25000031,
			BcdOSLoaderInteger_IncreaseUserVa = 0x25000032,
			BcdOSLoaderBoolean_UseVgaDriver = 0x26000040,
			BcdOSLoaderBoolean_DisableBootDisplay = 0x26000041,
			BcdOSLoaderBoolean_DisableVesaBios = 0x26000042,
			BcdOSLoaderBoolean_DisableVgaMode = 0x26000043,
			BcdOSLoaderInteger_ClusterModeAddressing = 0x25000050,
			BcdOSLoaderBoolean_UsePhysicalDestination = 0x26000051,
			BcdOSLoaderInteger_RestrictApicCluster = 0x25000052,
			BcdOSLoaderBoolean_UseLegacyApicMode = 0x26000054,
			BcdOSLoaderInteger_X2ApicPolicy = 0x25000055,
			BcdOSLoaderBoolean_UseBootProcessorOnly = 0x26000060,
			BcdOSLoaderInteger_NumberOfProcessors = 0x25000061,
			BcdOSLoaderBoolean_ForceMaximumProcessors = 0x26000062,
			BcdOSLoaderBoolean_ProcessorConfigurationFlags = 0x25000063,
			BcdOSLoaderBoolean_MaximizeGroupsCreated = 0x26000064,
			BcdOSLoaderBoolean_ForceGroupAwareness = 0x26000065,
			BcdOSLoaderInteger_GroupSize = 0x25000066,
			BcdOSLoaderInteger_UseFirmwarePciSettings = 0x26000070,
			BcdOSLoaderInteger_MsiPolicy = 0x25000071,
			BcdOSLoaderInteger_SafeBoot = 0x25000080,
			BcdOSLoaderBoolean_SafeBootAlternateShell = 0x26000081,
			BcdOSLoaderBoolean_BootLogInitialization = 0x26000090,
			BcdOSLoaderBoolean_VerboseObjectLoadMode = 0x26000091,
			BcdOSLoaderBoolean_KernelDebuggerEnabled = 0x260000A0,
			BcdOSLoaderBoolean_DebuggerHalBreakpoint = 0x260000A1,
			BcdOSLoaderBoolean_UsePlatformClock = 0x260000A2,
			BcdOSLoaderBoolean_ForceLegacyPlatform = 0x260000A3,
			BcdOSLoaderInteger_TscSyncPolicy = 0x250000A6,
			BcdOSLoaderBoolean_EmsEnabled = 0x260000B0,
			BcdOSLoaderInteger_DriverLoadFailurePolicy = 0x250000C1,
			BcdOSLoaderInteger_BootMenuPolicy = 0x250000C2,
			BcdOSLoaderBoolean_AdvancedOptionsOneTime = 0x260000C3,
			BcdOSLoaderInteger_BootStatusPolicy = 0x250000E0,
			BcdOSLoaderBoolean_DisableElamDrivers = 0x260000E1,
			BcdOSLoaderInteger_HypervisorLaunchType = 0x250000F0,
			BcdOSLoaderBoolean_HypervisorDebuggerEnabled = 0x260000F2,
			BcdOSLoaderInteger_HypervisorDebuggerType = 0x250000F3,
			BcdOSLoaderInteger_HypervisorDebuggerPortNumber = 0x250000F4,
			BcdOSLoaderInteger_HypervisorDebuggerBaudrate = 0x250000F5,
			BcdOSLoaderInteger_HypervisorDebugger1394Channel = 0x250000F6,
			BcdOSLoaderInteger_BootUxPolicy = 0x250000F7,
			BcdOSLoaderString_HypervisorDebuggerBusParams = 0x220000F9,
			BcdOSLoaderInteger_HypervisorNumProc = 0x250000FA,
			BcdOSLoaderInteger_HypervisorRootProcPerNode = 0x250000FB,
			BcdOSLoaderBoolean_HypervisorUseLargeVTlb = 0x260000FC,
			BcdOSLoaderInteger_HypervisorDebuggerNetHostIp = 0x250000FD,
			BcdOSLoaderInteger_HypervisorDebuggerNetHostPort = 0x250000FE,
			BcdOSLoaderInteger_TpmBootEntropyPolicy = 0x25000100,
			BcdOSLoaderString_HypervisorDebuggerNetKey = 0x22000110,
			BcdOSLoaderBoolean_HypervisorDebuggerNetDhcp = 0x26000114,
			BcdOSLoaderInteger_HypervisorIommuPolicy = 0x25000115,
			BcdOSLoaderInteger_XSaveDisable = 0x2500012B,
			BcdResumeBoolean_UseCustomSettings = 0x26000003,
			BcdResumeDevice_AssociatedOsDevice = 0x21000005,
			BcdResumeBoolean_DebugOptionEnabled = 0x26000006,
			BcdResumeInteger_BootMenuPolicy = 0x25000008,
		}

		/// <summary>
		/// Two 32-bit halves laid out in declaration order, matching the native LUID layout for the
		/// P/Invoke calls below.
		/// </summary>
		public struct LUID
		{
			public int lowPart;
			public int highPart;
		}

		/// <summary>
		/// Holds exactly one privilege entry inline (luid plus attributes), so privilegeCount can
		/// only meaningfully be 1 with this layout.
		/// </summary>
		public struct TOKEN_PRIVILEGES
		{
			public int privilegeCount;
			public LUID luid;
			public int attributes;
		}

		/// <summary>
		/// Filled once by the static constructor and only read afterwards; keyed by the unsigned
		/// element code so elementTypeToString can look up values read back from WMI.
		/// </summary>
		private static readonly SortedDictionary<uint, string> elementTypeToStringMap = new SortedDictionary<uint, string>();

		/// <summary>
		/// Well-known object aliases used as string ids; Store compares ids against
		/// guidWindowsBootMgr with plain case-sensitive string equality.
		/// </summary>
		public static readonly String guidCurrentBootEntry = "{fa926493-6f1c-4193-a414-58f0b2456d1e}";
		public static readonly String guidRamDiskOptions = "{ae5534e0-a924-466c-b836-758539a3ee3a}";
		public static readonly String guidWindowsBootMgr = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";

		/// <summary>
		/// Runs before any static member is used, so elementTypeToString always sees a complete
		/// map.
		/// </summary>
		static wBcdEdit()
		{

			foreach (var val in (ElementType[])Enum.GetValues(typeof(ElementType)))
			{
				var str = val.ToString();
				// Strips the prefix up to the first underscore, e.g. "BcdBootMgrInteger_Timeout"
				// becomes "Timeout"; a name with no underscore is kept whole.
				var i = str.IndexOf('_');
				if (i != -1) str = str.Substring(i + 1);
				// Several members share a numeric value (e.g. 0x23000003 is both DefaultObject and
				// AssociatedResumeObject), so the ContainsKey check keeps only the first name
				// stored for that code.
				if (!elementTypeToStringMap.ContainsKey((uint)val)) { elementTypeToStringMap[(uint)val] = str; }
			}

		}

		/// <summary>
		/// Shared by every wBcdStore and wBcdObject created here; it enables privileges and
		/// impersonates the caller on the root\WMI namespace.
		/// </summary>
		private static readonly ManagementScope impersonationScope = new ManagementScope(@"root\WMI",
			new ConnectionOptions()
			{
				EnablePrivileges = true,
				Impersonation = ImpersonationLevel.Impersonate
			});

		/// <summary>
		/// Duplicates sourceId into a new object, appends its id to the display order and returns
		/// it through newId; newId stays null if the copy call fails.
		/// </summary>
		public static bool copyStore(out String newId, String sourceId, String storeFilePath = "")
		{
			newId = null;
			try
			{
				// Up to 10 attempts, each re-enabling privileges and trying to unload the registry
				// key named "BCD00000000", with 100 ms between failures; the copy goes ahead even
				// if every attempt fails.
				for (int i = 0; i < 10; i++)
				{
					setPrivilege();
					// RegUnLoadKeyW returns a Win32 error code, and only 0 ends the retry loop
					// early.
					if (wBcdEdit.RegUnLoadKeyW(new IntPtr(unchecked((int)0x80000002)), "BCD00000000") == 0) { break; }
					else { Thread.Sleep(100); }
				}
				var store = new wBcdStore(impersonationScope, storeFilePath);
				ManagementBaseObject output;
				// The path passed to copyObject has each backslash doubled, e.g. C:\boot\BCD
				// becomes C:\\boot\\BCD, while the store itself is opened with the path unchanged.
				if (!store.copyObject(storeFilePath.Replace("\\", "\\\\"), sourceId, 1, out output)) { return false; }
				var bcdObject = new wBcdObject(output);
				newId = bcdObject.id;
				// A missing display order is treated as empty, so the new id becomes its only
				// member; an existing list gets the id appended at the end.
				setIds((new List<String>(getIds(storeFilePath) ?? new String[0]) { newId }).ToArray(), storeFilePath);
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Creates a new entry and sets its description; the store picks the id because null is
		/// passed, and it is returned through newId.
		/// </summary>
		public static bool createStore(out String newId, String description, String storeFilePath = "")
		{
			newId = null;
			try
			{
				var store = new wBcdStore(impersonationScope, storeFilePath);
				ManagementBaseObject output;
				// Type code built as (1 << 28) | (2 << 20) | 3, which is 0x10200003; shifts bind
				// tighter than |, so no parentheses are needed.
				if (!store.createObject(null, (uint)ClassType.Library << 28 | 2 << 20 | 3, out output)) { return false; }
				var bcdObject = new wBcdObject(output);
				newId = bcdObject.id;
				// The id is added to the display order before the description is written, so if
				// setting the description throws, the method returns false but newId is already
				// set and the entry stays listed.
				setIds((new List<String>(getIds(storeFilePath) ?? new String[0]) { newId }).ToArray(), storeFilePath);
				// Reopens the new entry by id through the shared scope rather than reusing the
				// wrapper around the creation output.
				bcdObject = new wBcdObject(impersonationScope, newId, storeFilePath);
				bcdObject.setStringElement((uint)ElementType.BcdLibraryString_Description, description);
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds two objects: the ramdisk options object at the fixed guidRamDiskOptions id, and a
		/// new boot entry (through createStore) whose application and OS devices point at the WIM
		/// file through those options.
		/// </summary>
		public static bool createStoreRamDisk(out String newId, String description, String sdiDevice, String sdiPath,
			String firmwareType, String volumeName, String wimFilePath, String storeFilePath = "")
		{
			newId = null;
			try
			{
				var store = new wBcdStore(impersonationScope, storeFilePath);
				// Any existing options object is removed first so createObject can reuse the fixed
				// id; the result is ignored, so a missing object is not an error.
				store.deleteObject(guidRamDiskOptions);
				ManagementBaseObject output;
				// Device class with no other type bits, i.e. 0x30000000.
				if (!store.createObject(guidRamDiskOptions, (uint)ClassType.Device << 28, out output)) { return false; }
				var bcdObject = new wBcdObject(output);
				bcdObject = new wBcdObject(impersonationScope, bcdObject.id, storeFilePath);
				bcdObject.setStringElement((uint)ElementType.BcdLibraryString_Description, description);
				// The SDI file lives on the partition named by sdiDevice; the empty string is
				// passed for the additional-options argument.
				bcdObject.setPartitionDeviceElement((uint)ElementType.BcdDeviceInteger_SdiDevice, (int)DeviceType.PartitionDevice, "", sdiDevice);
				bcdObject.setStringElement((uint)ElementType.BcdDeviceInteger_SdiPath, sdiPath);
				// Reuses createStore, so the new entry gets the description and is appended to the
				// display order; if that fails, the options object just written stays in the
				// store.
				if (!createStore(out newId, description, storeFilePath)) { return false; }
				bcdObject = new wBcdObject(impersonationScope, newId, storeFilePath);
				// Ramdisk device tied to guidRamDiskOptions, with the WIM path given a leading
				// backslash and a partition parent named volumeName; e.g. wimFilePath
				// "sources\boot.wim" is written as "\sources\boot.wim".
				bcdObject.setFileDeviceElement((uint)ElementType.BcdLibraryDevice_ApplicationDevice, (int)DeviceType.RamdiskDevice, guidRamDiskOptions, "\\" + wimFilePath, (int)DeviceType.PartitionDevice, "", volumeName);
				// Only the exact strings "BIOS" and "UEFI" set an application path; any other
				// value, including different casing, leaves it unset with no error.
				switch (firmwareType)
				{
					case "BIOS": bcdObject.setStringElement((uint)ElementType.BcdLibraryString_ApplicationPath, "\\windows\\system32\\boot\\winload.exe"); break;
					case "UEFI": bcdObject.setStringElement((uint)ElementType.BcdLibraryString_ApplicationPath, "\\windows\\system32\\boot\\winload.efi"); break;
				}
				// The OS device gets the same ramdisk description as the application device; the
				// bool results of these setters are ignored, so only exceptions make the method
				// return false.
				bcdObject.setFileDeviceElement((uint)ElementType.BcdOSLoaderDevice_OSDevice, (int)DeviceType.RamdiskDevice, guidRamDiskOptions, "\\" + wimFilePath, (int)DeviceType.PartitionDevice, "", volumeName);
				bcdObject.setStringElement((uint)ElementType.BcdOSLoaderString_SystemRoot, "\\windows");
				bcdObject.setBooleanElement((uint)ElementType.BcdOSLoaderBoolean_DetectKernelAndHal, true);
				bcdObject.setBooleanElement((uint)ElementType.BcdOSLoaderBoolean_WinPEMode, true);
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Deletes the object, then removes every occurrence of its id from the display order; if
		/// the delete call reports false, the display order is left untouched.
		/// </summary>
		public static bool deleteStore(String id, String storeFilePath = "")
		{
			try
			{
				var store = new wBcdStore(impersonationScope, storeFilePath);
				if (!store.deleteObject(id)) { return false; }
				// When there is no display order the list is not created, so an empty one is never
				// written.
				var ids = wBcdEdit.getIds(storeFilePath);
				if (ids != null)
				{
					// Filters with exact string comparison, so an id listed with different casing
					// would stay in the list.
					ids = ids.Where(i => i != id).ToArray();
					setIds(ids, storeFilePath);
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Gives the map name for a type code, or the code as 8 hex digits when it is unknown, e.g.
		/// 0x1234 becomes "0x00001234".
		/// </summary>
		private static String elementTypeToString(uint type)
		{
			string output;
			if (!elementTypeToStringMap.TryGetValue(type, out output)) { return "0x" + type.ToString("X8"); }
			return output;
		}

		/// <summary>
		/// Opens the object by the guidCurrentBootEntry alias and returns the id the wrapper
		/// reports for it; any exception gives null.
		/// </summary>
		public static String getCurrentId(String storeFilePath = "")
		{
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidCurrentBootEntry, storeFilePath);
				return bcdObject.id;
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Reads the boot manager's DefaultObject element; the bool from getElement is ignored, and
		/// a null output gives null through the ?. operator.
		/// </summary>
		public static String getDefaultId(String storeFilePath = "")
		{
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidWindowsBootMgr, storeFilePath);
				ManagementBaseObject output;
				bcdObject.getElement((uint)ElementType.BcdBootMgrObject_DefaultObject, out output);
				return output?.GetPropertyValue("Id") as String;
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Returns true only when the boot manager has the element and it carries a boolean; in
		/// every other case set stays null and the result is false.
		/// </summary>
		public static bool getDisplayBootMenu(out Boolean? set, String storeFilePath = "")
		{
			set = null;
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidWindowsBootMgr, storeFilePath);
				ManagementBaseObject output;
				// A missing element is reported as false, not as a null value.
				if (!bcdObject.getElement((uint)ElementType.BcdBootMgrBoolean_DisplayBootMenu, out output)) { return false; }
				var value = output.GetPropertyValue("Boolean") as Boolean?;
				if (!value.HasValue) { return false; }
				set = value.Value;
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Always queries through a store opened with an empty path; returns null both when the
		/// query reports false and when it throws.
		/// </summary>
		public static String getSystemDisk()
		{
			try
			{
				var store = new wBcdStore(impersonationScope, "");
				String systemDisk;
				if (store.getSystemDisk(out systemDisk)) { return systemDisk; }
			}
			catch
			{
				return null;
			}
			return null;
		}

		/// <summary>
		/// Same pattern as getSystemDisk, using the store's partition query instead.
		/// </summary>
		public static String getSystemPartition()
		{
			try
			{
				var store = new wBcdStore(impersonationScope, "");
				String systemPartition;
				if (store.getSystemPartition(out systemPartition)) { return systemPartition; }
			}
			catch
			{
				return null;
			}
			return null;
		}

		/// <summary>
		/// Reads the boot manager timeout element; timeout stays null unless the element exists and
		/// holds a UInt64.
		/// </summary>
		public static bool getTimeout(out int? timeout, String storeFilePath = "")
		{
			timeout = null;
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidWindowsBootMgr, storeFilePath);
				ManagementBaseObject output;
				if (!bcdObject.getElement((uint)ElementType.BcdBootMgrInteger_Timeout, out output)) { return false; }
				// WMI returns integer elements boxed as UInt64, so the as-cast to UInt64? yields
				// null for any other boxed type.
				var value = output.GetPropertyValue("Integer") as UInt64?;
				if (!value.HasValue) { return false; }
				// Narrowing cast from ulong; ordinary values like 30 come through unchanged, while
				// values above int.MaxValue do not fit an int.
				timeout = (int)value.Value;
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the boot manager's display order as stored, or null when the element is absent
		/// or any step throws; callers treat null as an empty list.
		/// </summary>
		public static String[] getIds(String storeFilePath = "")
		{
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidWindowsBootMgr, storeFilePath);
				ManagementBaseObject output;
				if (bcdObject.getElement((uint)ElementType.BcdBootMgrObjectList_DisplayOrder, out output)) { return output.GetPropertyValue("Ids") as string[]; }
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Builds a Stores list with the boot manager first, followed by each display-order entry
		/// that can be opened. It also records the current and default ids, and may rewrite the
		/// display order as a side effect.
		/// </summary>
		public static Stores getStores(String storeFilePath = "")
		{
			var stores = new Stores();
			String[] storeIds;
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidWindowsBootMgr, storeFilePath);
				// If the boot manager itself cannot be opened, the outer catch returns an empty
				// Stores with both ids null.
				stores.Add(new Store(stores: stores, id: guidWindowsBootMgr, bcdObject: bcdObject));
				// Current and default lookups each have their own try, so a failure leaves only
				// that id null and does not stop enumeration.
				try
				{
					var currentBcdObject = new wBcdObject(impersonationScope, guidCurrentBootEntry, storeFilePath);
					stores.currentObjectId = currentBcdObject.id;
				}
				catch { }
				// Store.isDefault reads defaultObjectId at access time, so Stores added before
				// this assignment still see the value.
				try
				{
					ManagementBaseObject output;
					bcdObject.getElement((uint)ElementType.BcdBootMgrObject_DefaultObject, out output);
					stores.defaultObjectId = output?.GetPropertyValue("Id") as String;
				}
				catch { }
				ManagementBaseObject objectList;
				if (bcdObject.getElement((uint)ElementType.BcdBootMgrObjectList_DisplayOrder, out objectList))
				{
					storeIds = (String[])objectList.GetPropertyValue("Ids");
					// An entry that fails to open is skipped, and that gap is what the set check
					// below detects; an id listed twice is loaded twice and passes the filter, so
					// duplicates do not trigger a rewrite.
					foreach (var storeId in storeIds)
					{
						try
						{
							stores.Add(new Store(stores: stores, id: storeId, bcdObject: new wBcdObject(impersonationScope, storeId, storeFilePath)));
						}
						catch { }
					}
					// Validate that each id in the displayOrder actually exists by using a set to exclude missing ids,
					// also don't consider bootmgr to be a missing entry as it's not listed in `displayOrder` itself
					var idSet = new SortedSet<string>(stores.Where(i => !i.isBootMgr).Select(i => i.id));
					var filteredStoreIds = storeIds.Where(i => idSet.Contains(i)).ToArray();
					// The display order is written back only when at least one id was dropped,
					// e.g. 5 listed ids with 4 loadable gives 4 ids written.
					if (storeIds.Length != filteredStoreIds.Length)
					{
						setIds(filteredStoreIds, storeFilePath);
					}
				}
			}
			catch { }
			return stores;
		}

		/// <summary>
		/// Writes the BootStatusPolicy integer on the given entry; a negative policy converts to a
		/// large ulong, e.g. -1 becomes 0xFFFFFFFFFFFFFFFF.
		/// </summary>
		public static bool setBootStatusPolicy(String id, int policy, String storeFilePath = "")
		{
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, id, storeFilePath);
				// Returns the setter's own bool; only an exception is turned into false here.
				return bcdObject.setIntegerElement((uint)ElementType.BcdOSLoaderInteger_BootStatusPolicy, (ulong)policy);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Tri-state: null removes the element from the boot manager, while true or false writes it
		/// explicitly.
		/// </summary>
		public static bool setDisplayBootMenu(Boolean? set, String storeFilePath = "")
		{
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidWindowsBootMgr, storeFilePath);
				// Deleting the element differs from writing false, since getDisplayBootMenu then
				// reports failure instead of a value.
				if (!set.HasValue) { return bcdObject.deleteElement((uint)ElementType.BcdBootMgrBoolean_DisplayBootMenu); }
				return bcdObject.setBooleanElement((uint)ElementType.BcdBootMgrBoolean_DisplayBootMenu, set.Value);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Points the boot manager's DefaultObject element at id; nothing checks that the id exists
		/// or is in the display order.
		/// </summary>
		public static bool setDefault(String id, String storeFilePath = "")
		{
			// Null is rejected before any WMI work is done.
			if (id == null) { return false; }
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidWindowsBootMgr, storeFilePath);
				return bcdObject.setObjectElement((uint)ElementType.BcdBootMgrObject_DefaultObject, id);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Overwrites the Description element, which Store.title shows in place of the id.
		/// </summary>
		public static bool setDescription(String id, String description, String storeFilePath = "")
		{
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, id, storeFilePath);
				return bcdObject.setStringElement((uint)ElementType.BcdLibraryString_Description, description);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Replaces the whole display order with ids in the given order; callers that add or remove
		/// one id read the list first with getIds.
		/// </summary>
		public static bool setIds(String[] ids, String storeFilePath = "")
		{
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidWindowsBootMgr, storeFilePath);
				return bcdObject.setObjectListElement((uint)ElementType.BcdBootMgrObjectList_DisplayOrder, ids);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Win32 token APIs declared with SetLastError so Marshal.GetLastWin32Error can report
		/// failures after a call.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool AdjustTokenPrivileges(
			IntPtr TokenHandle,
			bool DisableAllPrivileges,
			[MarshalAs(UnmanagedType.Struct)] ref TOKEN_PRIVILEGES NewState,
			int BufferLength,
			IntPtr PreviousState,
			IntPtr ReturnLength);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr GetCurrentProcess();

		/// <summary>
		/// ExactSpelling with CharSet.Unicode binds the W export by name, so strings are marshalled
		/// as UTF-16.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
		public static extern bool LookupPrivilegeValueW(
			string lpSystemName,
			string lpName,
			[MarshalAs(UnmanagedType.Struct)] ref LUID lpLuid);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool OpenProcessToken(
			IntPtr ProcessHandle,
			uint DesiredAccess,
			ref IntPtr TokenHandle);

		/// <summary>
		/// Called before each unload attempt in copyStore; it enables privileges through wPrivilege
		/// rather than the declarations above.
		/// </summary>
		private static void setPrivilege()
		{

			// Any failure here returns quietly, so callers cannot tell whether the privileges were
			// enabled. If backup cannot be enabled, restore is not tried.
			if (wPrivilege.enable("SeBackupPrivilege")) { wPrivilege.enable("SeRestorePrivilege"); }

		}

		/// <summary>
		/// Returns a Win32 error code as int rather than a bool; the hKey handle is built from a
		/// raw constant in copyStore.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)] public static extern int RegUnLoadKeyW(IntPtr hKey, String lpSubKey);

		/// <summary>
		/// Writes the boot manager timeout; the int becomes ulong, so a negative value is stored as
		/// a very large number.
		/// </summary>
		public static bool setTimeout(int timeout, String storeFilePath = "")
		{
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, guidWindowsBootMgr, storeFilePath);
				return bcdObject.setIntegerElement((uint)ElementType.BcdBootMgrInteger_Timeout, (ulong)timeout);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Points both the application device and the OS device of entry id at the VHD file "\" +
		/// vhdFileName on volumeName.
		/// </summary>
		public static bool setVhdDeviceElement(String id, String volumeName, String vhdFileName, String storeFilePath = "")
		{
			try
			{
				var bcdObject = new wBcdObject(impersonationScope, id, storeFilePath);
				var ok1 = bcdObject.setVhdDeviceElement((uint)wBcdEdit.ElementType.BcdLibraryDevice_ApplicationDevice, "\\" + vhdFileName, (int)DeviceType.PartitionDevice, "", volumeName, 0);
				var ok2 = bcdObject.setVhdDeviceElement((uint)wBcdEdit.ElementType.BcdOSLoaderDevice_OSDevice, "\\" + vhdFileName, (int)DeviceType.PartitionDevice, "", volumeName, 0);
				// The non-short-circuit & means both setters have already run, so a failure of the
				// first does not skip the second; the result is true only if both succeeded.
				return ok1 & ok2;
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Snapshot of one BCD object's elements taken at construction; later changes in the store
		/// are not reflected until getStores is called again.
		/// </summary>
		public class Store
		{

			public bool isBootMgr => id == wBcdEdit.guidWindowsBootMgr;
			public bool isCurrent => id == stores.currentObjectId;
			public bool isDefault => id == stores.defaultObjectId;

			/// <summary>
			/// False when the element is missing or is not a boolean.
			/// </summary>
			public bool isWinPe { get { object value; return map.TryGetValue("WinPEMode", out value) ? (value as Boolean?).GetValueOrDefault() : false; } }

			public String id;

			public SortedDictionary<String, Object> map;
			public Stores stores;

			/// <summary>
			/// The shared stores reference lets isCurrent and isDefault compare against ids that
			/// getStores sets on the whole list.
			/// </summary>
			public Store(Stores stores, String id, wBcdObject bcdObject)
			{
				this.stores = stores;
				this.id = id;
				ManagementBaseObject[] elements;
				// An enumeration failure or a null element array gives an empty map instead of an
				// exception.
				map = bcdObject.enumerateElements(out elements) && elements != null ? elementsToMap(elements) : new SortedDictionary<string, object>();
			}

			/// <summary>
			/// Keys each element by its name from elementTypeToString and boxes its value according
			/// to the format bits; elements whose format is not handled by the switch are left out.
			/// </summary>
			private SortedDictionary<String, Object> elementsToMap(ManagementBaseObject[] elements)
			{
				var map = new SortedDictionary<String, Object>();
				foreach (var element in elements)
				{
					var type = element.GetPropertyValue("Type") as uint?;
					if (type.HasValue)
					{
						var key = wBcdEdit.elementTypeToString(type.Value);
						// Bits 24 to 27 of the type pick the format, e.g. 0x26000020 >> 24 is
						// 0x26, and & 0xF gives 6, which is Boolean.
						var formatType = (FormatType)(type.Value >> 24 & 0xF);
						// Device elements become nested dictionaries; every other format stores
						// the WMI property boxed as its nullable type or array.
						switch (formatType)
						{
							case FormatType.Boolean: map[key] = element.GetPropertyValue("Boolean") as Boolean?; break;
							case FormatType.Device: var device = element.GetPropertyValue("Device") as ManagementBaseObject; map[key] = elementToMap(device); break;
							case FormatType.Integer: map[key] = element.GetPropertyValue("Integer") as UInt64?; break;
							case FormatType.IntegerList: map[key] = element.GetPropertyValue("Integers") as UInt64[]; break;
							case FormatType.Object: map[key] = element.GetPropertyValue("Id") as String; break;
							case FormatType.ObjectList: map[key] = element.GetPropertyValue("Ids") as String[]; break;
							case FormatType.String: map[key] = element.GetPropertyValue("String") as String; break;
						}
					}
				}
				return map;
			}

			/// <summary>
			/// Copies every property by name and recurses into embedded management objects, so a
			/// device's Parent chain becomes nested dictionaries that the getters below can walk.
			/// </summary>
			private SortedDictionary<String, Object> elementToMap(ManagementBaseObject managementBaseObject)
			{
				var map = new SortedDictionary<String, Object>();
				foreach (var property in managementBaseObject.Properties)
				{
					// Only values typed as ManagementBaseObject are recursed into; arrays and
					// scalars are stored as returned by WMI.
					if (property.Value is ManagementBaseObject) { map[property.Name] = elementToMap((ManagementBaseObject)property.Value); } else { map[property.Name] = property.Value; }
				}
				return map;
			}

			/// <summary>
			/// Returns the Path of the ApplicationDevice map, or null when either is missing or the
			/// path is not a string.
			/// </summary>
			public String getApplicationDevicePath()
			{
				object applicationDevice;
				if (map.TryGetValue("ApplicationDevice", out applicationDevice))
				{
					var applicationDeviceMap = applicationDevice as SortedDictionary<String, Object>;
					if (applicationDeviceMap != null && applicationDeviceMap.TryGetValue("Path", out var applicationDevicePath)) { return applicationDevicePath as String; }
				}
				return null;
			}

			/// <summary>
			/// Walks ApplicationDevice, then Parent, then Parent: the first parent's Path is taken
			/// as the VHD file name and the second parent's Path as the volume name.
			/// </summary>
			public Tuple<String, String> getVolumeNameAndVhdFileName()
			{
				String volumeName = null, vhdFileName = null;
				object applicationDevice;
				if (map.TryGetValue("ApplicationDevice", out applicationDevice))
				{
					var applicationDeviceMap = applicationDevice as SortedDictionary<String, Object>;
					if (applicationDeviceMap != null && applicationDeviceMap.TryGetValue("Parent", out var applicationDeviceParent))
					{
						var applicationDeviceParentMap = applicationDeviceParent as SortedDictionary<String, Object>;
						// Both values are assigned together only after the whole chain checks out,
						// so the tuple holds either two strings or two nulls.
						if (applicationDeviceParentMap != null && applicationDeviceParentMap.TryGetValue("Path", out var applicationDeviceParentPath) && applicationDeviceParentPath is String
							&& applicationDeviceParentMap.TryGetValue("Parent", out var applicationDeviceParentParent))
						{
							var applicationDeviceParentParentMap = applicationDeviceParentParent as SortedDictionary<String, Object>;
							if (applicationDeviceParentParentMap != null && applicationDeviceParentParentMap.TryGetValue("Path", out var applicationDeviceParentParentPath) && applicationDeviceParentParentPath is String)
							{
								volumeName = (String)applicationDeviceParentParentPath;
								vhdFileName = (String)applicationDeviceParentPath;
							}
						}
					}
				}
				return Tuple.Create(volumeName, vhdFileName);
			}

			/// <summary>
			/// Renders the map one "key: value" line per entry with the given indent, and returns
			/// null for a null map.
			/// </summary>
			private String mapToString(SortedDictionary<String, Object> map, int indent = 0)
			{
				if (map == null) { return null; }
				var builder = new StringBuilder();
				var indentation = new string(' ', indent);
				foreach (var pair in map)
				{
					builder.Append(indentation);
					// Nested maps start on a new line with 4 more spaces of indent; arrays are
					// joined with ", "; unsigned integers print in hex, e.g. a Timeout of 30
					// prints as "0x1E"; a null value leaves the text after the colon empty.
					var valueString = pair.Value is SortedDictionary<String, Object> ? ("\r\n" + mapToString((SortedDictionary<String, Object>)pair.Value, indent + 4).TrimEnd()) :
						(pair.Value is String[] ? wCommon.arrayConcatenate((String[])pair.Value, ", ") :
						(pair.Value is UInt64[] ? wCommon.arrayConcatenate((UInt64[])pair.Value, ", ", v => ("0x" + v.ToString("X"))) :
						(pair.Value is uint[] ? wCommon.arrayConcatenate((uint[])pair.Value, ", ", v => ("0x" + v.ToString("X"))) :
						(pair.Value is UInt64 || pair.Value is uint) ? String.Format("0x{0:X}", pair.Value) :
						(pair.Value?.ToString()))));
					builder.AppendLine(pair.Key + ": " + valueString);
				}
				return builder.ToString();
			}

			/// <summary>
			/// Uses the description when the key exists; if it exists but is not a string, the
			/// title is null rather than the id.
			/// </summary>
			public String title => map.ContainsKey("Description") ? (map["Description"] as String) : id;

			/// <summary>
			/// Header "[title]", with " &lt;- Current" appended for the running entry, followed by
			/// the element map indented by 4.
			/// </summary>
			public override string ToString()
			{
				var builder = new StringBuilder();
				builder.Append("[" + title + "]");
				if (isCurrent) { builder.Append(" <- Current"); }
				builder.AppendLine();
				builder.Append(mapToString(map, 4));
				return builder.ToString();
			}

		}
		/// <summary>
		/// List of entries that also carries the current and default ids every contained Store
		/// compares itself against.
		/// </summary>
		public class Stores : List<Store>
		{
			public String currentObjectId, defaultObjectId;
		}

	}

}
