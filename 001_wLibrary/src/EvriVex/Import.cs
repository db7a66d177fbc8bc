using System;
using System.Runtime.InteropServices;
using wLibrary;

namespace EvriVex
{
    /// <summary>
    /// NVIDIA driver settings through NVAPI as the driver installs it (nvapi64.dll, or nvapi.dll in
    /// a 32-bit process), whose functions are found by id through nvapi_QueryInterface; and the
    /// per-monitor DPI scale. The driver settings are those of the base (global) profile.
    /// </summary>
    public static class Import
    {
        /// <summary>
        /// The 64-bit and 32-bit entry points are bound only on their first call. A process
        /// therefore loads just the DLL of its own bitness, chosen by IntPtr.Size in
        /// function&lt;T&gt;.
        /// </summary>
        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr nvapi_QueryInterface64(uint id);

        [DllImport("nvapi.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr nvapi_QueryInterface32(uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvAPI_Initialize();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvAPI_DRS_CreateSession(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvAPI_DRS_Session(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvAPI_DRS_GetBaseProfile(IntPtr session, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvAPI_DRS_GetSetting(IntPtr session, IntPtr profile, uint settingId, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvAPI_DRS_SetSetting(IntPtr session, IntPtr profile, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvAPI_DISP_GetDisplayConfig(ref uint pathInfoCount, IntPtr pathInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvAPI_DISP_SetDisplayConfig(uint pathInfoCount, IntPtr pathInfo, uint flags);

        // Function ids of nvapi_interface.h.
        private const uint idInitialize = 0x0150E828, idDrsCreateSession = 0x0694D52E, idDrsDestroySession = 0xDAD9CFF8, idDrsLoadSettings = 0x375DBD6B,
            idDrsSaveSettings = 0xFCBC7E14, idDrsGetBaseProfile = 0xDA8466A0, idDrsGetSetting = 0x73BF8338, idDrsSetSetting = 0x577DD202,
            idDispGetDisplayConfig = 0x11ABCCF8, idDispSetDisplayConfig = 0x5D8CF8DE;

        // Setting ids of NvApiDriverSettings.h.
        private const uint PREFERRED_PSTATE_ID = 0x1057EB71, QUALITY_ENHANCEMENTS_ID = 0x00CE2691, VSYNCMODE_ID = 0x00A879CF, VRR_MODE_ID = 0x1194F158;

        // NVDRS_SETTING_V1: version, settingName (2048 wide chars), settingId, settingType,
        // settingLocation, isCurrentPredefined, isPredefinedValid, predefined and current value
        // (unions of 4100 bytes).
        private const int settingSize = 12320, settingIdOffset = 4100, settingTypeOffset = 4104, settingCurrentValueOffset = 8220;

        private static bool isInitialized;

        /// <summary>
        /// Looks up the export by id on every call and gives null when the driver has no function
        /// for that id. Callers use ?.Invoke, so a missing function yields a null status, and null
        /// != 0 counts as failure.
        /// </summary>
        private static T function<T>(uint id) where T : class
        {
            var pointer = IntPtr.Size == 8 ? nvapi_QueryInterface64(id) : nvapi_QueryInterface32(id);
            return pointer == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
        }

        /// <summary>
        /// Only success is cached. A failed NvAPI_Initialize is tried again on the next call. A
        /// missing DLL or export throws here, is logged, and gives false.
        /// </summary>
        private static bool initialize()
        {
            try
            {
                if (!isInitialized)
                {
                    // A missing Initialize export makes the comparison null == 0, which is false.
                    isInitialized = function<NvAPI_Initialize>(idInitialize)?.Invoke() == 0;
                }
            }
            catch (Exception ex)
            {
                // No NVIDIA driver: nvapi64.dll is missing.
                wLogger.log($"[NVIDIA] {ex.Message}");
            }
            return isInitialized;
        }

        /// <summary>
        /// A driver-settings session with the settings loaded, or IntPtr.Zero.
        /// </summary>
        public static IntPtr nvapiDriverSettingOpen()
        {
            // Without NVAPI no session is created, so callers must treat IntPtr.Zero as nothing to
            // close.
            if (!initialize())
            {
                return IntPtr.Zero;
            }
            if (function<NvAPI_DRS_CreateSession>(idDrsCreateSession)?.Invoke(out var session) != 0)
            {
                return IntPtr.Zero;
            }
            // The created session is destroyed before giving up, so a failed load never leaves a
            // session open.
            if (function<NvAPI_DRS_Session>(idDrsLoadSettings)?.Invoke(session) != 0)
            {
                nvapiDriverSettingClose(session);
                return IntPtr.Zero;
            }
            return session;
        }

        /// <summary>
        /// Every session from nvapiDriverSettingOpen must end here. Nothing happens when the
        /// destroy function is missing.
        /// </summary>
        public static void nvapiDriverSettingClose(IntPtr session)
        {
            function<NvAPI_DRS_Session>(idDrsDestroySession)?.Invoke(session);
        }

        /// <summary>
        /// The Set methods change only the session; this stores them. A missing function logs an
        /// empty status.
        /// </summary>
        public static void nvapiDriverSettingSave(IntPtr session)
        {
            var status = function<NvAPI_DRS_Session>(idDrsSaveSettings)?.Invoke(session);
            if (status != 0)
            {
                wLogger.log($"[NVIDIA] NvAPI_DRS_SaveSettings failed. ({status})");
            }
        }

        /// <summary>
        /// Reads the current DWORD value of settingId in the base profile. value stays 0 whenever
        /// this returns false.
        /// </summary>
        private static bool getSetting(IntPtr session, uint settingId, out int value)
        {
            value = 0;
            if (function<NvAPI_DRS_GetBaseProfile>(idDrsGetBaseProfile)?.Invoke(session, out var profile) != 0)
            {
                return false;
            }
            // Offsets within NVDRS_SETTING_V1: settingId is at 4 + 2048 * 2 = 4100 and settingType
            // at 4104. The current value is at 4104 + 4 * 4 + 4100 = 8220, and the size is 8220 +
            // 4100 = 12320.
            var setting = Marshal.AllocHGlobal(settingSize);
            try
            {
                // AllocHGlobal memory is not zeroed. Every field but the version and the ones
                // written below must start as zero.
                Marshal.Copy(new byte[settingSize], 0, setting, settingSize);
                // The version word is the struct size with version 1 in the high 16 bits: 12320 |
                // 0x10000 = 0x13020.
                Marshal.WriteInt32(setting, settingSize | (1 << 16));
                if (function<NvAPI_DRS_GetSetting>(idDrsGetSetting)?.Invoke(session, profile, settingId, setting) != 0)
                {
                    return false;
                }
                value = Marshal.ReadInt32(setting, settingCurrentValueOffset);
                return true;
            }
            finally
            {
                // Freed on every path, including a failed call or an exception from the driver
                // call.
                Marshal.FreeHGlobal(setting);
            }
        }

        private static bool setSetting(IntPtr session, uint settingId, int value)
        {
            if (function<NvAPI_DRS_GetBaseProfile>(idDrsGetBaseProfile)?.Invoke(session, out var profile) != 0)
            {
                return false;
            }
            var setting = Marshal.AllocHGlobal(settingSize);
            try
            {
                Marshal.Copy(new byte[settingSize], 0, setting, settingSize);
                Marshal.WriteInt32(setting, settingSize | (1 << 16));
                Marshal.WriteInt32(setting, settingIdOffset, (int)settingId);
                // NVDRS_DWORD_TYPE
                Marshal.WriteInt32(setting, settingTypeOffset, 0);
                // Only the current value is filled; the predefined value stays zero.
                Marshal.WriteInt32(setting, settingCurrentValueOffset, value);
                var status = function<NvAPI_DRS_SetSetting>(idDrsSetSetting)?.Invoke(session, profile, setting);
                // The status is empty in the log when the SetSetting export is missing.
                wLogger.log($"[NVIDIA] Setting 0x{settingId:X8} = 0x{value:X8} ({status})");
                return status == 0;
            }
            finally
            {
                Marshal.FreeHGlobal(setting);
            }
        }

        /// <summary>
        /// Each accessor takes a session from nvapiDriverSettingOpen and passes the raw driver
        /// value through unchanged.
        /// </summary>
        public static bool nvapiDriverSettingPreferredPStateGet(IntPtr session, out int value) => getSetting(session, PREFERRED_PSTATE_ID, out value);
        public static bool nvapiDriverSettingPreferredPStateSet(IntPtr session, int value) => setSetting(session, PREFERRED_PSTATE_ID, value);
        public static bool nvapiDriverSettingQualityEnhancementsGet(IntPtr session, out int value) => getSetting(session, QUALITY_ENHANCEMENTS_ID, out value);
        public static bool nvapiDriverSettingQualityEnhancementsSet(IntPtr session, int value) => setSetting(session, QUALITY_ENHANCEMENTS_ID, value);
        public static bool nvapiDriverSettingVerticalSyncGet(IntPtr session, out int value) => getSetting(session, VSYNCMODE_ID, out value);
        public static bool nvapiDriverSettingVerticalSyncSet(IntPtr session, int value) => setSetting(session, VSYNCMODE_ID, value);
        public static bool nvapiDriverSettingVrrModeGet(IntPtr session, out int value) => getSetting(session, VRR_MODE_ID, out value);
        public static bool nvapiDriverSettingVrrModeSet(IntPtr session, int value) => setSetting(session, VRR_MODE_ID, value);

        // NV_DISPLAYCONFIG_PATH_INFO_V2: version, sourceId, targetInfoCount, targetInfo*,
        // sourceModeInfo*, flags, pOSAdapterID*. NV_DISPLAYCONFIG_PATH_TARGET_INFO_V2: displayId,
        // details*, targetId. NV_DISPLAYCONFIG_PATH_ADVANCED_TARGET_INFO_V1 is 128 bytes with
        // scaling (NV_SCALING) at 8; NV_DISPLAYCONFIG_SOURCE_MODE_INFO_V1 is 32 bytes.
        private static int pathInfoSize => IntPtr.Size == 8 ? 48 : 28;
        /// <summary>
        /// NV_DISPLAYCONFIG_PATH_INFO_V2 on 64-bit: version, sourceId and targetInfoCount take 12
        /// bytes and are padded to 16. Then come targetInfo at 16, sourceModeInfo at 24, flags at
        /// 32 and pOSAdapterID at 40, for 48 bytes. On 32-bit the offsets are 12, 16, 20 and 24,
        /// for 28 bytes.
        /// </summary>
        private static int pathTargetInfoOffset => IntPtr.Size == 8 ? 16 : 12;
        private static int pathSourceModeInfoOffset => IntPtr.Size == 8 ? 24 : 16;
        /// <summary>
        /// Target info on 64-bit: displayId 4, padding 4, details at 8, targetId 4 and padding 4,
        /// for 24 bytes. On 32-bit it is 4 + 4 + 4 = 12.
        /// </summary>
        private static int targetInfoSize => IntPtr.Size == 8 ? 24 : 12;
        private static int targetDetailsOffset => IntPtr.Size == 8 ? 8 : 4;
        private const int detailsSize = 128, detailsScalingOffset = 8, sourceModeInfoSize = 32;

        /// <summary>
        /// Reads the display configuration into native memory (paths with their targets' details),
        /// calls the action with the path count and the paths, then frees it all. False when NVAPI
        /// fails.
        /// </summary>
        private static bool withDisplayConfig(Func<uint, IntPtr, bool> action)
        {
            if (!initialize())
            {
                return false;
            }
            var getDisplayConfig = function<NvAPI_DISP_GetDisplayConfig>(idDispGetDisplayConfig);
            var count = 0u;
            // The first call, with no buffer, only reports the path count. Zero paths means there
            // is nothing to read or set.
            if (getDisplayConfig == null || getDisplayConfig(ref count, IntPtr.Zero) != 0 || count == 0)
            {
                return false;
            }
            // Every buffer from alloc, including those NVAPI reaches only through pointers inside
            // paths, is freed in the finally. The action must not keep any of these pointers.
            var allocations = new System.Collections.Generic.List<IntPtr>();
            Func<int, IntPtr> alloc = size =>
            {
                var pointer = Marshal.AllocHGlobal(size);
                // Zero-filled so that every pointer and field not set here reaches NVAPI as null
                // or zero.
                Marshal.Copy(new byte[size], 0, pointer, size);
                allocations.Add(pointer);
                return pointer;
            };
            try
            {
                var paths = alloc(pathInfoSize * (int)count);
                for (var i = 0; i < count; i++)
                {
                    // Path version 2: on 64-bit this is 48 | 0x20000 = 0x20030.
                    Marshal.WriteInt32(paths, i * pathInfoSize, pathInfoSize | (2 << 16));
                }
                // The second call gives each path's target count; the third fills the targets.
                if (getDisplayConfig(ref count, paths) != 0)
                {
                    return false;
                }
                for (var i = 0; i < count; i++)
                {
                    var path = paths + i * pathInfoSize;
                    // targetInfoCount, at offset 8 after version and sourceId, is filled by the
                    // second call.
                    var targetCount = Marshal.ReadInt32(path, 8);
                    // At least one element is allocated, so the target pointer written into the
                    // path is never null even when targetCount is 0.
                    var targets = alloc(targetInfoSize * Math.Max(targetCount, 1));
                    for (var j = 0; j < targetCount; j++)
                    {
                        var details = alloc(detailsSize);
                        // Details version 1: 128 | 0x10000.
                        Marshal.WriteInt32(details, detailsSize | (1 << 16));
                        Marshal.WriteIntPtr(targets, j * targetInfoSize + targetDetailsOffset, details);
                    }
                    Marshal.WriteIntPtr(path, pathTargetInfoOffset, targets);
                    Marshal.WriteIntPtr(path, pathSourceModeInfoOffset, alloc(sourceModeInfoSize));
                }
                // The action runs only when the third call has filled the buffers. It gets the
                // count as NVAPI last returned it.
                return getDisplayConfig(ref count, paths) == 0 && action(count, paths);
            }
            finally
            {
                allocations.ForEach(Marshal.FreeHGlobal);
            }
        }

        /// <summary>
        /// Only the first path is examined. IntPtr.Zero means that path has no targets.
        /// </summary>
        private static IntPtr firstTargetDetails(IntPtr paths)
        {
            return Marshal.ReadInt32(paths, 8) > 0 ? Marshal.ReadIntPtr(Marshal.ReadIntPtr(paths, pathTargetInfoOffset), targetDetailsOffset) : IntPtr.Zero;
        }

        /// <summary>
        /// The NV_SCALING of the first display.
        /// </summary>
        public static bool nvapiDisplayScalingGet(out int value)
        {
            var scaling = 0;
            // When this returns false, value is 0.
            var result = withDisplayConfig((count, paths) =>
            {
                var details = firstTargetDetails(paths);
                if (details == IntPtr.Zero)
                {
                    return false;
                }
                scaling = Marshal.ReadInt32(details, detailsScalingOffset);
                return true;
            });
            value = scaling;
            return result;
        }

        /// <summary>
        /// Sets the NV_SCALING of every display and applies the configuration.
        /// </summary>
        public static bool nvapiDisplayScalingSet(int value)
        {
            // Every target of every path gets the same value. Then the whole configuration read
            // back is applied with flags 0.
            return withDisplayConfig((count, paths) =>
            {
                for (var i = 0; i < count; i++)
                {
                    var path = paths + i * pathInfoSize;
                    var targets = Marshal.ReadIntPtr(path, pathTargetInfoOffset);
                    // The target count is read from the path on each iteration, as the third
                    // GetDisplayConfig call left it.
                    for (var j = 0; j < Marshal.ReadInt32(path, 8); j++)
                    {
                        Marshal.WriteInt32(Marshal.ReadIntPtr(targets, j * targetInfoSize + targetDetailsOffset), detailsScalingOffset, value);
                    }
                }
                // A missing SetDisplayConfig export gives a null status, which is logged empty and
                // returns false.
                var status = function<NvAPI_DISP_SetDisplayConfig>(idDispSetDisplayConfig)?.Invoke(count, paths, 0);
                wLogger.log($"[NVIDIA] Scaling = {value} ({status})");
                return status == 0;
            });
        }

        [DllImport("user32.dll")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

        [DllImport("user32.dll")]
        private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] byte[] pathArray, ref uint numModeInfoArrayElements, [Out] byte[] modeInfoArray, IntPtr currentTopologyId);

        [DllImport("user32.dll")]
        private static extern int DisplayConfigGetDeviceInfo([In, Out] byte[] requestPacket);

        [DllImport("user32.dll")]
        private static extern int DisplayConfigSetDeviceInfo([In] byte[] setPacket);

        // The DPI scale steps of Windows, in percent.
        private static readonly int[] dpiScales = { 100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500 };

        /// <summary>
        /// Sets the DPI scale (in percent, e.g. 125) of the monitor whose interface key under
        /// DeviceClasses\{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7} is deviceClassKey: the active
        /// display path whose monitor device path, with '\' as '#', is that key name. Windows keeps
        /// the scale in the monitor's per-monitor settings (DpiValue, steps from the recommended
        /// scale), which the source's DPI device info of the display configuration reads and writes.
        /// </summary>
        public static void setMonitorScale(string deviceClassKey, int scale)
        {
            // The scale must be exactly one of dpiScales: 125 is accepted, 130 is rejected and
            // only logged.
            var scaleIndex = Array.IndexOf(dpiScales, scale);
            if (deviceClassKey == null || scaleIndex < 0)
            {
                wLogger.log($"[Monitor] Scale {scale}% of {deviceClassKey} is not supported.");
                return;
            }
            // QDC_ONLY_ACTIVE_PATHS
            if (GetDisplayConfigBufferSizes(2, out var pathCount, out var modeCount) != 0)
            {
                return;
            }
            // DISPLAYCONFIG_PATH_INFO is 72 bytes, DISPLAYCONFIG_MODE_INFO 64.
            var paths = new byte[pathCount * 72];
            var modes = new byte[modeCount * 64];
            // Both counts are updated to the entries actually written; only the first pathCount
            // paths are read.
            if (QueryDisplayConfig(2, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0)
            {
                return;
            }
            for (var i = 0; i < pathCount; i++)
            {
                // sourceInfo: adapterId at 0, id at 8; targetInfo: adapterId at 20, id at 28.
                var target = new byte[420];
                // Offset 20 of the path holds the target's adapterId and id, which the target-name
                // request needs.
                header(target, 2, paths, i * 72 + 20); // DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME
                if (DisplayConfigGetDeviceInfo(target) != 0)
                {
                    continue;
                }
                // monitorDevicePath, 128 wide characters at 164.
                var monitorDevicePath = System.Text.Encoding.Unicode.GetString(target, 164, 256).TrimEnd('\0');
                // The device path, with '\' replaced by '#', is compared with the registry key
                // name ignoring case.
                if (!string.Equals(monitorDevicePath.Replace('\\', '#'), deviceClassKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Undocumented DPI device info (-3 get, -4 set) of the source: the steps below and
                // above the recommended scale, and the current one, relative to it.
                var dpi = new byte[32];
                // Offset 0 of the path holds the source's adapterId and id; the DPI requests
                // address the source, not the target.
                header(dpi, -3, paths, i * 72);
                if (DisplayConfigGetDeviceInfo(dpi) != 0)
                {
                    // Once the matching path is found, the method ends whether or not the
                    // following calls succeed.
                    return;
                }
                // The field at 20 is the most negative step allowed, so its negation is the
                // recommended scale's index in dpiScales. For example, -2 means 150% is
                // recommended, and choosing 125% (index 1) gives relative -1.
                var recommendedIndex = -BitConverter.ToInt32(dpi, 20);
                var relative = scaleIndex - recommendedIndex;
                // The monitor is already at that step: nothing is set or logged.
                if (BitConverter.ToInt32(dpi, 24) == relative)
                {
                    return;
                }
                // The set packet is the 20-byte header followed by the relative step as an int at
                // 20.
                var set = new byte[24];
                header(set, -4, paths, i * 72);
                Array.Copy(BitConverter.GetBytes(relative), 0, set, 20, 4);
                // The result of the set call is only logged; the method does not report it.
                wLogger.log($"[Monitor] Scale {scale}% of {monitorDevicePath} ({DisplayConfigSetDeviceInfo(set)})");
                return;
            }
        }

        /// <summary>
        /// DISPLAYCONFIG_DEVICE_INFO_HEADER: type, size, adapterId (LUID) and id, these two copied
        /// from a path's source or target info.
        /// </summary>
        private static void header(byte[] packet, int type, byte[] paths, int adapterIdOffset)
        {
            // The type is written as a 4-byte int, so negative request types keep their
            // two's-complement bytes.
            Array.Copy(BitConverter.GetBytes(type), 0, packet, 0, 4);
            // The size is the packet's length, so each packet array must be exactly the size of
            // its request struct.
            Array.Copy(BitConverter.GetBytes(packet.Length), 0, packet, 4, 4);
            // 12 bytes: the 8-byte LUID adapterId followed by the 4-byte id.
            Array.Copy(paths, adapterIdOffset, packet, 8, 12);
        }
    }
}
