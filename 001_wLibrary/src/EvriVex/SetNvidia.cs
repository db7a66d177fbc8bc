/*
 * Reads the current GPU driver settings through the Import.nvapi* wrappers, logs them, and writes
 * back only those whose App target differs. The method does nothing while no console session
 * exists, while a logonui process is running, or when the process check throws. Otherwise it sets
 * App.gpuIsSet and opens a driver-setting session. It then compares and sets vertical sync, VRR
 * mode, preferred P-state and quality enhancements, with two registry values in between. The
 * session is saved only if something changed, then closed. Display scaling is read with the other
 * values but written after the session is closed. Any App option of 0, or a value not listed in
 * its switch, leaves that setting untouched.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace EvriVex
{
    public class SetNvidia
    {
        public static void set()
        {
            if (wLibrary.wWts.getActiveConsoleSessionId() == uint.MaxValue) return; // 로그인해있지 않으면 무시.

            try
            {
                // Each Process is disposed individually. If enumeration fails, the catch returns
                // before App.gpuIsSet is set.
                Process[] processesLogonUI = Process.GetProcessesByName("logonui");
                foreach (Process processLogonUI in processesLogonUI)
                {
                    try { processLogonUI.Dispose(); }
                    catch { }
                }
                if (processesLogonUI.Length > 0) return; // 로그아웃 화면에서는 무시.
            }
            catch
            {
                return;
            }

            // Set before the session is opened, so it stays true even if opening fails below.
            App.gpuIsSet = true;

            IntPtr session = Import.nvapiDriverSettingOpen();
            // With no session the method ends before logging or changing anything, including
            // scaling.
            if (session == IntPtr.Zero) return;

            StringBuilder builder = new StringBuilder();
            // Each getter's result is logged only when it succeeds; a failed getter leaves its out
            // value at 0, so later comparisons may still trigger a set.
            if (Import.nvapiDriverSettingPreferredPStateGet(session, out int value_preferredPState)) builder.Append(string.Format(" (PreferredPState=0x{0:X8})", value_preferredPState));
            if (Import.nvapiDriverSettingQualityEnhancementsGet(session, out int value_qualityEnhancements)) builder.Append(string.Format(" (QualityEnhancements=0x{0:X8})", value_qualityEnhancements));
            if (Import.nvapiDriverSettingVerticalSyncGet(session, out int value_verticalSync)) builder.Append(string.Format(" (VerticalSync=0x{0:X8})", value_verticalSync));
            if (Import.nvapiDriverSettingVrrModeGet(session, out int value_gsync)) builder.Append(string.Format(" (G-Sync=0x{0:X8})", value_gsync));
            if (Import.nvapiDisplayScalingGet(out int value_scaling)) builder.Append(string.Format(" (Scaling=0x{0:X8})", value_scaling));
            wLibrary.wLogger.log(string.Format("[NVIDIA]{0}", builder));

            bool update = false;

            int? value_verticalSync_target = null;
            // Options 3 and 4 map to the same driver value.
            switch (App.gpuVerticalSync)
            {
                case 1: value_verticalSync_target = 0x60925292; break;
                case 2: value_verticalSync_target = 0x08416747; break;
                case 3: value_verticalSync_target = 0x47814940; break;
                case 4: value_verticalSync_target = 0x47814940; break;
                case 5: value_verticalSync_target = 0x32610244; break;
                case 6: value_verticalSync_target = 0x18888888; break;
            }
            // The setter is called only when a target exists and differs from the read value.
            // update is raised only when the setter returns true.
            if (value_verticalSync_target.HasValue && value_verticalSync != value_verticalSync_target && Import.nvapiDriverSettingVerticalSyncSet(session, value_verticalSync_target.Value)) update = true;

            int? value_gsync_target = null;
            switch (App.gpuGSync)
            {
                case 1: value_gsync_target = 0; break;  // Disable
                case 2: value_gsync_target = 1; break;  // Enable for windowed and full screen mode
                case 3: value_gsync_target = 2; break;  // Enable for full screen mode only
            }
            if (value_gsync_target.HasValue && value_gsync != value_gsync_target && Import.nvapiDriverSettingVrrModeSet(session, value_gsync_target.Value)) update = true;

            // gpuPhysxProcessor 1 writes NvCplPhysxAuto = 1, while 2 and 3 write 0 and also write
            // physxGpuId below. Registry failures, such as missing write access to HKLM, are
            // swallowed.
            if (App.gpuPhysxProcessor > 0)
            {
                try
                {
                    using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\nvlddmkm\Global\NVTweak", true))
                    {
                        // A missing value, or one that is not a DWORD, reads as null, which never
                        // equals the target, so the value is written.
                        int? NvCplPhysxAuto = registryKey?.GetValue("NvCplPhysxAuto") as int?;
                        int NvCplPhysxAuto_target = (App.gpuPhysxProcessor == 1 ? 1 : 0);
                        if (NvCplPhysxAuto != NvCplPhysxAuto_target)
                        {
                            registryKey?.SetValue("NvCplPhysxAuto", NvCplPhysxAuto_target);
                            update = true;
                        }
                    }
                }
                catch { }

                if (App.gpuPhysxProcessor > 1)
                {
                    try
                    {
                        using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\ControlSet001\Services\nvlddmkm\NVAPI", true))
                        {
                            byte[] physxGpuId = registryKey?.GetValue("physxGpuId") as byte[];
                            byte[] physxGpuId_target = null;
                            switch (App.gpuPhysxProcessor)
                            {
                                case 2: physxGpuId_target = new byte[] { 0x00, 0x01, 0x00, 0x00 }; break; // GPU
                                case 3: physxGpuId_target = new byte[] { 0x00, 0x00, 0x00, 0x00 }; break; // CPU
                            }
                            if (physxGpuId_target != null)
                            {
                                // Contents are compared byte by byte. A missing or non-binary
                                // value counts as different. A registry write also raises update,
                                // which later triggers the session save.
                                if (physxGpuId == null || !Enumerable.SequenceEqual(physxGpuId, physxGpuId_target))
                                {
                                    registryKey?.SetValue("physxGpuId", physxGpuId_target);
                                    update = true;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            int? value_preferredPState_target = null;
            switch (App.gpuPreferredPState)
            {
                case 1: value_preferredPState_target = 5; break; // 자동 성능 상태
                case 2: value_preferredPState_target = 0; break; // 최대 성능 우선
                case 3: value_preferredPState_target = 1; break; // 더욱 일관된 성능 우선
            }
            if (value_preferredPState_target.HasValue && value_preferredPState != value_preferredPState_target && Import.nvapiDriverSettingPreferredPStateSet(session, value_preferredPState_target.Value)) update = true;

            // Typed uint because 0xFFFFFFF6 exceeds int.MaxValue. In the default unchecked
            // context, the int cast turns it into -10 for both the comparison and the setter.
            uint? value_qualityEnhancements_target = null;
            switch (App.gpuQualityEnhancements)
            {
                case 1: value_qualityEnhancements_target = 0x00000000; break; // 품질
                case 2: value_qualityEnhancements_target = 0xFFFFFFF6; break; // 품질보다 성능
                case 3: value_qualityEnhancements_target = 0x0000000A; break; // 성능
                case 4: value_qualityEnhancements_target = 0x00000014; break; // 높은 성능
            }
            if (value_qualityEnhancements_target.HasValue && value_qualityEnhancements != (int)value_qualityEnhancements_target && Import.nvapiDriverSettingQualityEnhancementsSet(session, (int)value_qualityEnhancements_target)) update = true;

            // Save runs only after at least one successful change, but the session is closed on
            // every path that opened it.
            if (update) Import.nvapiDriverSettingSave(session);

            Import.nvapiDriverSettingClose(session);

            int? value_scaling_target = null;
            switch (App.gpuScalingMode)
            {
                // Except for option 4, the driver value depends on whether gpuScalingTarget is 0.
                // For example, option 2 gives 1 when the target is 0 and 2 otherwise.
                case 1: value_scaling_target = (App.gpuScalingTarget == 0 ? 6 : 5); break; // Full-screen, Full-screen, No scaling
                case 2: value_scaling_target = (App.gpuScalingTarget == 0 ? 1 : 2); break; // Maintain display aspect ratio, Perform scaling on display
                case 3: value_scaling_target = (App.gpuScalingTarget == 0 ? 7 : 3); break; // Maintain display aspect ratio, Perform scaling on GPU
                case 4: value_scaling_target = 8; break; // Integer Scaling
            }
            // If the earlier scaling read failed, value_scaling is 0, so any nonzero target is
            // written.
            if (value_scaling_target.HasValue && value_scaling != value_scaling_target && Import.nvapiDisplayScalingSet(value_scaling_target.Value)) update = true;
        }
    }
}
