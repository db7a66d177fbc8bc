/*
 * Puts the machine to sleep at most once per boot, tracked by the volatile _powerSaving registry
 * value. Before suspending, it sends a power-saving notice to wmscClient. The first time in the
 * process, it also limits network wake to magic packets and disarms the HID devices that powercfg
 * lists as wake-armed. When power saving is not in use, the flag is set without suspending, so
 * App.powerSavingModeEntered ends up true either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using wLibrary;

namespace EvriVex
{
    public class PowerCfg
    {
        // ネットワークからのウェイクアップ許可(Admin権限必要)
        private static bool isWakeSettingsSet = false;
        /// <summary>
        /// Applies to every instance of the WMI class; a value is written only when it differs, and
        /// a failure on one instance does not stop the others.
        /// </summary>
        public static void deviceWakeOnMagicPacketOnly(bool enable)
        {
            try
            {
                using (var mos = new ManagementObjectSearcher(@"root\wmi", @"SELECT * FROM MSNdis_DeviceWakeOnMagicPacketOnly"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        try
                        {
                            if (mo.GetPropertyValue("EnableWakeOnMagicPacketOnly") as bool? != enable)
                            {
                                mo.SetPropertyValue("EnableWakeOnMagicPacketOnly", enable);
                                mo.Put();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs one powercfg call per device and logs that call's collected non-empty output lines
        /// as one trimmed entry.
        /// </summary>
        public static void disableWake()
        {
            foreach (var item in getWakeArmedList())
            {
                var sb = new System.Text.StringBuilder();
                wRunCommand.run("powercfg.exe /devicedisablewake \"" + item + "\"", null, (str) =>
                {
                    if (str?.Length > 0)
                    {
                        sb.AppendLine(str);
                    }
                });

                wLogger.log(sb.ToString().Trim());
            }
        }

        public static void enterPowerSavingMode()
        {
            try
            {
                using (var regVol = Registry.LocalMachine.CreateSubKey(@"SYSTEM\_ObvaZa\Volatile", true, RegistryOptions.Volatile))
                {
                    // The flag is already set this boot, so the state is only recorded and no
                    // suspend is attempted.
                    if ((int?)regVol?.GetValue("_powerSaving") == 1)
                    {
                        App.powerSavingModeEntered = true;
                        return;
                    }

                    if (App.powerSavingModeUse == true)
                    {
                        // The notice is sent three times, 10 ms apart; with no client the
                        // null-conditional skips it.
                        for (int i = 0; i < 3; i++)
                        {
                            App.wmscClient?.sendPowerSaving(0);
                            System.Threading.Thread.Sleep(10);
                        }

                        // The guard is set before the calls, so they run at most once per process
                        // even if they fail.
                        if (isWakeSettingsSet == false)
                        {
                            isWakeSettingsSet = true;
                            deviceWakeOnMagicPacketOnly(true);
                            disableWake();
                        }

                        wLogger.log("[Power] Entering power saving mode...");
                        // SetSuspendState(false, true, false) asks for sleep rather than
                        // hibernation, forced, with wake events left enabled; the return value
                        // becomes the entered flag.
                        App.powerSavingModeEntered = wImport.SetSuspendState(false, true, false);

                        // enter powerSavingModeEntered
                        if (App.powerSavingModeEntered == true)
                        {
                            // The flag is written before the restart, so after the restart the
                            // early-return branch at the top is taken.
                            regVol?.SetValue("_powerSaving", 1, RegistryValueKind.DWord);
                            App.restart();
                        }
                        else
                        {
                            wLogger.log($"[Power] Failed to enter power saving mode. (0x{System.Runtime.InteropServices.Marshal.GetLastWin32Error():X8})");
                        }
                    }
                    else
                    {
                        App.powerSavingModeEntered = true;
                        regVol?.SetValue("_powerSaving", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
            }
        }

        // List of devices which can wake up the device
        public static List<string> getWakeArmedList()
        {
            var lines = new List<string>();
            wRunCommand.run($@"powercfg.exe /devicequery wake_armed", null, (str) =>
            {
                if (str?.Length > 0)
                {
                    lines.Add(str);
                }
            });

            // Only device names starting with "HID " are kept, so disableWake disarms only those
            // devices.
            return lines.Where(i => i.StartsWith("HID ")).ToList();
        }
    }
}
