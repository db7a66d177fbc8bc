using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using wLibrary;

namespace EvriVex
{
    /// <summary>
    /// The state of the EvriVex client that the operations in this folder read and write. The
    /// client program fills these fields from the settings its server sends and calls the
    /// operations; this library holds no client program of its own.
    /// </summary>
    public static class App
    {
        public static wWmscClient wmscClient;

        public static List<wDiskInfo.PhysicalDrive> physicalDrives;
        public static string hardwareConfig;
        public static string hostName;

        public static string autoRunCommand;
        public static uint? currentSessionId;
        public static string currentUserName;

        public static bool? powerSavingModeUse;
        public static bool powerSavingModeEntered;

        public static bool monitorIsSet;
        public static int monitor1Width, monitor1Height, monitor1Frequency, monitor1PositionX, monitor1PositionY, monitor1Rotation, monitor1Scale;
        public static bool monitor1IsPrimary;
        public static int monitor2Width, monitor2Height, monitor2Frequency, monitor2PositionX, monitor2PositionY, monitor2Rotation, monitor2Scale;
        public static bool monitor2IsPrimary;

        public static bool gpuIsSet;
        public static int gpuVerticalSync, gpuGSync, gpuPhysxProcessor, gpuPreferredPState, gpuQualityEnhancements, gpuScalingMode, gpuScalingTarget;

        /// <summary>
        /// The VHD chain the server names for this client; null until it has been sent.
        /// </summary>
        public static ObvaZa.Disk[] diskFiles;
        /// <summary>
        /// True while running from the local SSD, false when booted from the server, null unknown.
        /// </summary>
        public static bool? isSsdBoot;
        /// <summary>
        /// Greater than zero: the boot order is put back to this machine's boot entry.
        /// </summary>
        public static int changeBootOrderState;
        public static uint? diskFilesHash;
        public static ulong? clientSsdResetSize;
        public static char? diskFilesDrive;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetComputerNameExW(int nameType, StringBuilder lpBuffer, ref uint nSize);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetComputerNameExW(int nameType, string lpBuffer);

        private const int ComputerNamePhysicalDnsHostname = 5;

        public static void restart()
        {
            wLogger.log("Restarting...");
            wPrivilege.enable("SeShutdownPrivilege");
            // EWX_REBOOT (2) | EWX_FORCE (4), reason SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_FLAG_PLANNED.
            if (!ExitWindowsEx(2 | 4, 0x80000000))
            {
                wLogger.log($"ExitWindowsEx failed. (0x{Marshal.GetLastWin32Error():X8})");
                wRunCommand.run("shutdown.exe /r /f /t 0");
            }
        }

        /// <summary>
        /// The new name is the DNS host name (and from it the NetBIOS name); it takes effect at the
        /// next start. An empty name or the name already set, pending ones included, changes nothing.
        /// </summary>
        public static void setHostName(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return;
            }

            var buffer = new StringBuilder(256);
            var size = (uint)buffer.Capacity;
            var current = GetComputerNameExW(ComputerNamePhysicalDnsHostname, buffer, ref size) ? buffer.ToString() : Environment.MachineName;
            string pending = null;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"))
                {
                    pending = key?.GetValue("NV Hostname") as string;
                }
            }
            catch { }
            if (string.Equals(current, hostName, StringComparison.OrdinalIgnoreCase) || string.Equals(pending, hostName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var isSet = SetComputerNameExW(ComputerNamePhysicalDnsHostname, hostName);
            wLogger.log(isSet ? $"Host name is set. ({current} -> {hostName})" : $"Failed to set host name '{hostName}'. (0x{Marshal.GetLastWin32Error():X8})");
        }

        /// <summary>
        /// Puts the entry this machine booted from (BootCurrent, the network boot) first in the UEFI
        /// boot order again, e.g. after bcdboot has put the local Windows Boot Manager ahead of it.
        /// Without UEFI variables (BIOS) the current BCD entry is put first in the boot menu. The
        /// argument is unused, so this fits a timer or thread-pool callback.
        /// </summary>
        public static void reorderBootMenu(object argument)
        {
            try
            {
                var efi = wEfi.get();
                if (efi != null && efi.bootCurrent != 0xFFFF && efi.bootOrders.Count > 0)
                {
                    if (efi.bootOrders[0] == efi.bootCurrent)
                    {
                        return;
                    }
                    var bootOrders = new List<ushort> { efi.bootCurrent };
                    bootOrders.AddRange(efi.bootOrders.Where(i => i != efi.bootCurrent));
                    var error = wEfi.setBootOrder(bootOrders);
                    wLogger.log($"[Boot] Boot order {efi.bootOrders.arrayConcatenate(" ", i => $"{i:X4}")} -> {bootOrders.arrayConcatenate(" ", i => $"{i:X4}")} (0x{error:X8})");
                    return;
                }

                var currentId = wBcdEdit.getCurrentId();
                var ids = wBcdEdit.getIds();
                if (currentId == null || ids == null || ids.Length == 0 || string.Equals(ids[0], currentId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                var newIds = new[] { currentId }.Concat(ids.Where(i => !string.Equals(i, currentId, StringComparison.OrdinalIgnoreCase))).ToArray();
                wLogger.log($"[Boot] Boot menu {currentId} first ({wBcdEdit.setIds(newIds)})");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Boot] Failed to reorder the boot menu.");
            }
        }
    }
}
