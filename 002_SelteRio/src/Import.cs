/*
 * Wraps the native module SelteRioM.dll through P/Invoke: lifecycle calls, queries that fill
 * caller-supplied StringBuilder buffers or return raw pointers, and commands addressed by disk key
 * or macNum. A few managed helpers sit on top of the imports. The writeLog overload flattens an
 * exception into text for the native logger. unload releases the loaded module by finding it among
 * the process modules. setSetting(Store) projects the store into anonymous objects, serializes
 * them with Newtonsoft.Json and passes the JSON to the native setSetting(string). The delegate
 * types at the end are the callback signatures handed to start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ObvaZa;

namespace SelteRio
{
    /// <summary>
    /// Static-only facade; every native entry point binds by explicit EntryPoint name, so a C#
    /// method can be renamed without breaking the binding, but the EntryPoint string cannot.
    /// </summary>
    public class Import
    {
        /// <summary>
        /// With CharSet.Unicode the native side writes UTF-16 text into the builder's buffer, so
        /// the caller must give the StringBuilder enough capacity before the call.
        /// </summary>
        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "initialize")]
        public static extern void initialize(StringBuilder version);

        public static string moduleVersion;

        [DllImport("SelteRioM.dll", EntryPoint = "deinitialize")]
        public static extern void deinitialize();

        /// <summary>
        /// Each delegate is marshaled as a native function pointer. That pointer stays valid only
        /// while the managed delegate object is alive, so the caller must keep references to all
        /// eleven delegates for as long as the native side may call them.
        /// </summary>
        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "start")]
        public static extern void start(ClearClientRebootPending clearClientRebootPending, GetClientOnlineCount getClientOnlineCount, IsClientOnline isClientOnline, IsClientRebootPending isClientRebootPending, IsClientVhdTransfering isClientVhdTransfering, IsServerOnline isServerOnline, PushMessagePost pushMessagePost, RegisterClient registerClient, ResetTimeout resetTimeout, SetIsPowerSaving setIsPowerSaving, SetParentKeys setParentKeys);

        [DllImport("SelteRioM.dll", EntryPoint = "stop")]
        public static extern void stop();

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "cleanUpWriteback")]
        public static extern void cleanUpWriteback();

        /// <summary>
        /// Returns an unmanaged pointer; the caller is responsible for marshaling the data it
        /// points to.
        /// </summary>
        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "getClientLive")]
        public static extern IntPtr getClientLive();

        /// <summary>
        /// The bool result is marshaled as a 4-byte Win32 BOOL, the P/Invoke default. bufferLength
        /// should not exceed the StringBuilder's capacity, or the native write can run past the
        /// managed buffer.
        /// </summary>
        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "getDiskErrorMessage")]
        public static extern bool getDiskErrorMessage(StringBuilder buffer, int bufferLength);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "getDiskSpeeds")]
        public static extern IntPtr getDiskSpeeds();

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "getVhdCompactMessage")]
        public static extern void getVhdCompactMessage(StringBuilder buffer, int bufferLength);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "getVhdMergeMessage")]
        public static extern void getVhdMergeMessage(StringBuilder buffer, int bufferLength);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "isInitialized")]
        public static extern bool isInitialized();

        /// <summary>
        /// The client commands below address a client by macNum, while the callback delegates
        /// identify clients by an int clientKey.
        /// </summary>
        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "personalResetByClientKey")]
        public static extern void personalResetByClientKey(ulong macNum);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "sendClientPowerOff")]
        public static extern void sendClientPowerOff(ulong macNum);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "sendClientReboot")]
        public static extern void sendClientReboot(ulong macNum);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "setSetting")]
        public static extern void setSetting(string jsonString);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "vhdCompact")]
        public static extern void vhdCompact(uint diskKey);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "vhdCreateDifferencing")]
        public static extern void vhdCreateDifferencing(uint parentDiskKey, string diskFileName, long dateTimeLong);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "vhdRecreate")]
        public static extern void vhdRecreate(uint diskKey, long dateTimeLong);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "vhdReset")]
        public static extern void vhdReset(uint diskKey);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "vhdMerge")]
        public static extern void vhdMerge(uint diskKey);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "vhdIsCompacting")]
        public static extern bool vhdIsCompacting();

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "vhdIsMerging")]
        public static extern bool vhdIsMerging();

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "writeAllString")]
        public static extern void writeAllString(string fileName, string str);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "writebackApply")]
        public static extern void writebackApply(ulong macNum);

        /// <summary>
        /// Same buffer rule as getDiskErrorMessage: pass the builder's capacity as bufferLength.
        /// </summary>
        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "writebackGetApplyMessage")]
        public static extern void writebackGetApplyMessage(ulong macNum, StringBuilder buffer, int bufferLength);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "writebackLock")]
        public static extern void writebackLock(ulong macNum);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "writebackResetByFileName")]
        public static extern void writebackResetByFileName(string fileName, string reason);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "writebackResetByMacNum")]
        public static extern void writebackResetByMacNum(ulong macNum);

        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "writebackUnlock")]
        public static extern void writebackUnlock(ulong macNum);

        /// <summary>
        /// Native sink for log text; the Exception overload below formats entries and sends each
        /// one through this import.
        /// </summary>
        [DllImport("SelteRioM.dll", CharSet = CharSet.Unicode, EntryPoint = "writeLog")]
        public static extern void writeLog(string str);

        // Exception
        public static void writeLog(Exception exception, string message = null)
        {
            // A null exception is ignored, so callers can pass a possibly-null exception without
            // checking it first.
            if (exception == null) return;

            List<Exception> exceptions = new List<Exception>();

            // Flatten unwraps nested AggregateExceptions, so each leaf inner exception gets its
            // own log entry. If flattening leaves no inner exceptions, the aggregate itself is
            // logged so the entry is not lost.
            AggregateException aggregateException = exception as AggregateException;
            if (aggregateException != null)
            {
                ReadOnlyCollection<Exception> innerExceptions = aggregateException.Flatten().InnerExceptions;
                if (innerExceptions.Count == 0)
                {
                    exceptions.Add(aggregateException);
                }
                else
                {
                    exceptions.AddRange(innerExceptions);
                }
            }
            else
            {
                exceptions.Add(exception);
            }

            foreach (var item in exceptions)
            {
                // Every entry repeats the optional message on its own line, then the HResult,
                // type, message and stack trace. For example, an HResult of -2147024809 formats
                // with X8 as its two's-complement hex, 0x80070057. A null message adds no prefix
                // line.
                writeLog((message == null ? "" : (message + Environment.NewLine)) + $"0x{item.HResult:X8} {item.GetType()}: {item.Message}{Environment.NewLine}{item.StackTrace}");
            }
        }

        // DLL Unload
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hModule);
        /// <summary>
        /// On Windows a module's base address is its HMODULE, so passing BaseAddress to FreeLibrary
        /// releases one load reference to SelteRioM.dll. The name match uses case-sensitive Equals,
        /// and the loop stops at the first match. If the module is not loaded, nothing happens.
        /// </summary>
        public static void unload()
        {
            foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
            {
                if (module.ModuleName.Equals("SelteRioM.dll"))
                {
                    FreeLibrary(module.BaseAddress);
                    break;
                }
            }
        }

        // Setting
        public static void setSetting(Store store)
        {
            // Without a store or a non-empty server id, nothing is sent and the native module
            // keeps its previous settings.
            if (store == null) return;

            string serverId = App.setting._serverId;
            if (string.IsNullOrEmpty(serverId)) return;

            // A missing auto-restart time is sent as -1 rather than as JSON null.
            var autoRestartTime = store.autoRestartTime.GetValueOrDefault(-1);

            // The projection is lazy, so DbClient.get runs for each client only when
            // SerializeObject enumerates it. A client with no database record gets a null
            // hardwareConfig, and a null store.clients produces a null clients value. Sizes are
            // converted from GB to bytes in double arithmetic: 2 GB becomes 2 * 1024 * 1024 * 1024
            // = 2147483648.
            var clients = store.clients?.Select(i => new
            {
                mac = i.mac,
                addressIp = i.addressIp,
                netmaskIp = i.netmaskIp,
                gatewayIp = i.gatewayIp,
                dnsIp1 = i.dnsIp1,
                dnsIp2 = i.dnsIp2,
                autoRunCommand = i.autoRunCommand,
                autoWol = i.autoWol,
                bootOption = i.bootOption,
                connectionType = i.connectionType,
                debuggerType = i.debuggerType,
                debugNetBusParams = i.debugNetBusParams,
                debugNetHostIp = i.debugNetHostIp,
                debugNetPort = i.debugNetPort,
                debugNetKey = i.debugNetKey,
                debugSerialComPort = i.debugSerialComPort,
                debugUsbTargetName = i.debugUsbTargetName,
                debugUsbBusParams = i.debugUsbBusParams,
                diskSettings = i.diskSettings?.Select(j => new { diskKey = j.diskKey, ramWritebackSize = j.ramWritebackSizeGB * 1024d * 1024d * 1024d }),
                driverIntelPep = i.driverIntelPep,
                gpuGSync = i.gpuGSync,
                gpuPhysxProcessor = i.gpuPhysxProcessor,
                gpuPreferredPState = i.gpuPreferredPState,
                gpuQualityEnhancements = i.gpuQualityEnhancements,
                gpuScalingMode = i.gpuScalingMode,
                gpuScalingTarget = i.gpuScalingTarget,
                gpuVerticalSync = i.gpuVerticalSync,
                groupName = i.groupName,
                hardwareConfig = DbClient.get(i.number)?.hardwareConfig,
                isDisabled = i.isDisabled,
                isHostNameDisabled = i.isHostNameDisabled,
                isPermanent = i.isPermanent,
                monitor1Width = i.monitor1Width,
                monitor1Height = i.monitor1Height,
                monitor1Frequency = i.monitor1Frequency,
                monitor1Scale = i.monitor1Scale,
                monitor2Width = i.monitor2Width,
                monitor2Height = i.monitor2Height,
                monitor2Frequency = i.monitor2Frequency,
                monitor2Scale = i.monitor2Scale,
                name = i.name,
                number = i.number,
                personalDiskSize = i.personalDiskSizeGB * 1024d * 1024d * 1024d,
                powerSavingMode = i.powerSavingMode,
                primaryServerId = i._primaryServerId,
                pxeType = i.pxeType,
            });



            // Only these six disk properties reach the native side; a null disk list yields a null
            // disks value.
            var disks = store.disks?.Select(i => new { filePath = i.filePath, key = i.key, logicalDrive = i.logicalDrive, parentKey = i.parentKey, physicalDrive = i.physicalDrive, type = i.type });








            // Server ids are sent as uppercase strings, the form of this server's own id
            // (Setting.load upper-cases it).
            var servers = store.servers?.Select(i => new { bindIp = i.bindIp, id = i._id.ToUpperInvariant(), isDisabled = i.isDisabled, name = i.name, type = i.type });

            // The call resolves to the native setSetting(string) import by argument type. The
            // anonymous property names become the JSON keys, so renaming one changes the key the
            // native module receives. serverId comes from App.setting rather than from the store,
            // while storeId is the store's own _id.
            setSetting(Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                autoRestartTime = autoRestartTime,
                clients = clients,
                clientSsdResetSize = store.clientSsdResetSize,
                dhcpDiscoverResponseCount = store.dhcpDiscoverResponseCount,
                disks = disks,
                isDhcpDisabled = store.isDhcpDisabled,
                isPxeInputDisabled = store.isPxeInputDisabled,
                linkSpeedAutoReboot = store.linkSpeedAutoReboot,
                mtu = store.mtu,
                permanentWritebackPath = store.permanentWritebackPath,
                personalPath = store.personalPath,
                revision = store.revision,
                serverId = serverId,
                servers = servers,
                storeId = store._id,
                useDiskSingleThread = store.useDiskSingleThread,
                useVideoReg = store.useVideoReg,
                writebackPath = store.writebackPath,
                writebackResetSize = store.writebackResetSize,
                writebackResetTimer = store.writebackResetTimer,
            }));
        }

        /// <summary>
        /// Callback signatures for start. String parameters are marshaled as null-terminated UTF-16
        /// (LPWStr), and bool results use the default 4-byte BOOL marshaling.
        /// </summary>
        public delegate void ClearClientRebootPending(int clientKey);

        public delegate int GetClientOnlineCount([MarshalAs(UnmanagedType.LPWStr)] string serverId);

        public delegate bool IsClientOnline([MarshalAs(UnmanagedType.LPWStr)] string serverId, int clientKey);

        /// <summary>
        /// Unlike the other Is* callbacks, this one returns an int instead of a bool.
        /// </summary>
        public delegate int IsClientRebootPending(int clientKey);

        public delegate bool IsClientVhdTransfering(int clientKey);

        public delegate bool IsServerOnline([MarshalAs(UnmanagedType.LPWStr)] string serverId);

        public delegate void PushMessagePost([MarshalAs(UnmanagedType.LPWStr)] string message);

        /// <summary>
        /// Invoked from native code with the client's mac string, its int clientKey and a uint
        /// localIp; the byte order of localIp is set by the native side.
        /// </summary>
        public delegate void RegisterClient([MarshalAs(UnmanagedType.LPWStr)] string mac, int clientKey, uint localIp);

        public delegate void ResetTimeout([MarshalAs(UnmanagedType.LPWStr)] string key);

        public delegate void SetIsPowerSaving(int clientKey, bool isPowerSaving);

        public delegate void SetParentKeys([MarshalAs(UnmanagedType.LPWStr)] string parentKeys);
    }
}
