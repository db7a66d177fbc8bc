/*
 * Applies the configured resolution, refresh rate, position, rotation and scale to the first two
 * monitors, using the monitor fields on App. Each call to set() first checks for an active console
 * session. It then checks whether Explorer and LogonUI processes exist, and a change in either
 * since the previous call clears App.monitorIsSet. While that flag is false, the monitors are
 * enumerated and their modes logged. A DEVMODE is built for each configured monitor and applied
 * with wDisplay.set, and any nonzero result clears the flag again so a later call retries. Scale
 * is written separately at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using wLibrary;
using static wLibrary.wImport;
using Microsoft.Win32;

namespace EvriVex
{
    public class SetMonitor
    {
        /// <summary>
        /// Whether an Explorer process existed on the previous logged-in call; the next scan is
        /// compared against it.
        /// </summary>
        private static bool _existsExplorer = false;
        /// <summary>
        /// Whether a LogonUI process existed on the previous logged-in call; handled the same way
        /// as _existsExplorer.
        /// </summary>
        private static bool _existsLogonUI = false;

        public static void set()
        {
            // Returning here leaves both process flags as they were on the last logged-in call.
            if (wLibrary.wWts.getActiveConsoleSessionId() == uint.MaxValue) return; // 로그인해있지 않으면 무시.

            bool existsExplorer = false;
            try
            {
                // Any process with this name sets the flag, and each Process object is disposed
                // inside the loop; if enumeration throws, the flag stays false.
                foreach (Process process in Process.GetProcessesByName("Explorer"))
                {
                    using (process)
                    {
                        existsExplorer = true;
                    }
                }
            }
            catch
            {
            }
            // The comparison fires in both directions, so Explorer starting also forces
            // reapplying. Because the field starts false, the first call that sees Explorer
            // running clears the flag as well.
            if (existsExplorer != _existsExplorer) App.monitorIsSet = false; // 탐색기가 꺼지면 다시 해상도 등록
            _existsExplorer = existsExplorer;

            bool existsLogonUI = false;
            try
            {
                foreach (Process process in Process.GetProcessesByName("LogonUI"))
                {
                    using (process)
                    {
                        existsLogonUI = true;
                    }
                }
            }
            catch
            {
            }
            // Same rule as for Explorer, so the lock or logon screen appearing or disappearing
            // forces the settings to be applied again.
            if (existsLogonUI != _existsLogonUI) App.monitorIsSet = false; // 로그온UI가 꺼지면 다시 해상도 등록
            _existsLogonUI = existsLogonUI;

            if (App.monitorIsSet) return;
            // The flag is set before applying, so a failed wDisplay.set below must clear it for a
            // retry to happen.
            App.monitorIsSet = true;

            List<wDisplay.Monitor> monitors = wDisplay.getAdapters().SelectMany(i => i.monitors).ToList(); // getWin32Monitors()는 winget.exe 등 몇몇 프로그램 실행 시 많은 모니터가 추가되는 버그가 있음.

            string loginfo = wCommon.arrayConcatenate(monitors, Environment.NewLine, (i => string.Format("{0} {1}", i,
                wCommon.arrayConcatenate(i.devModes, ", ", (j => string.Format("{0}x{1}x{2} {3}Hz", j.dmPelsWidth, j.dmPelsHeight, j.dmBitsPerPel, j.dmDisplayFrequency))))));
            wLogger.log(string.Format("[Monitor] {0}", loginfo));

            // Monitors are taken in adapter order. With only one monitor, monitor2 is null and
            // createDevMode returns null for it, so nothing is applied to it.
            wDisplay.Monitor monitor1 = monitors.FirstOrDefault();
            wDisplay.Monitor monitor2 = monitors.Skip(1).FirstOrDefault();

            DEVMODE? devMode1 = null;
            // A primary monitor is always placed at (0,0) whatever its configured position. For
            // example, monitor1IsPrimary with PositionX 1920 passes 0.
            if (App.monitor1Width != 0 || App.monitor1Height != 0 || App.monitor1Frequency != 0 || App.monitor1IsPrimary || App.monitor1Rotation != 0) devMode1 = createDevMode(monitor1, App.monitor1Width, App.monitor1Height, App.monitor1Frequency, (App.monitor1IsPrimary ? 0 : App.monitor1PositionX), (App.monitor1IsPrimary ? 0 : App.monitor1PositionY), App.monitor1Rotation); // 작업표시줄 보이게 하려고 설정 안 할땐 적용 안 함. 적용 실패 시 자동으로 설정 안 한 값으로 적용됨.

            DEVMODE? devMode2 = null;
            if (App.monitor2Width != 0 || App.monitor2Height != 0 || App.monitor2Frequency != 0 || App.monitor2IsPrimary || App.monitor2Rotation != 0) devMode2 = createDevMode(monitor2, App.monitor2Width, App.monitor2Height, App.monitor2Frequency, (App.monitor2IsPrimary ? 0 : App.monitor2PositionX), (App.monitor2IsPrimary ? 0 : App.monitor2PositionY), App.monitor2Rotation); // 작업표시줄 보이게 하려고 설정 안 할땐 적용 안 함. 적용 실패 시 자동으로 설정 안 한 값으로 적용됨.

            if (devMode1.HasValue)
            {
                // Only a zero result counts as success; the monitor is still logged either way.
                int result = wDisplay.set(monitor1.adapter.deviceName, devMode1.Value, App.monitor1IsPrimary);
                if (result != 0) App.monitorIsSet = false; // 적용 실패
                wLogger.log(string.Format("[Monitor] {0} ({1}x{2} {3}Hz) (result={4})", monitor1.adapter.deviceName, devMode1.Value.dmPelsWidth, devMode1.Value.dmPelsHeight, devMode1.Value.dmDisplayFrequency, result));
            }

            if (devMode2.HasValue)
            {
                int result = wDisplay.set(monitor2.adapter.deviceName, devMode2.Value, App.monitor2IsPrimary);
                if (result != 0) App.monitorIsSet = false; // 적용 실패
                wLogger.log(string.Format("[Monitor] {0} ({1}x{2} {3}Hz) (result={4})", monitor2.adapter.deviceName, devMode2.Value.dmPelsWidth, devMode2.Value.dmPelsHeight, devMode2.Value.dmDisplayFrequency, result));
            }

            // Runs once after both monitors, and only if at least one mode was passed to
            // wDisplay.set.
            if (devMode1.HasValue || devMode2.HasValue) wImport.ChangeDisplaySettingsExW(null, IntPtr.Zero, IntPtr.Zero, 0x40000009u, IntPtr.Zero); // 재시작 없이 즉시 적용

            // Scale is applied even when no mode was set. Exceptions are swallowed and do not
            // clear App.monitorIsSet, so a failed scale is not retried until the flag is cleared
            // for another reason.
            if (monitor1 != null && App.monitor1Scale > 0)
            {
                try
                {
                    Import.setMonitorScale(monitor1.regKey?.deviceClassKey, App.monitor1Scale);
                }
                catch { }
            }

            if (monitor2 != null && App.monitor2Scale > 0)
            {
                try
                {
                    Import.setMonitorScale(monitor2.regKey?.deviceClassKey, App.monitor2Scale);
                }
                catch { }
            }
        }

        /// <summary>
        /// Resolves the requested size and frequency against the monitor's mode list, then builds
        /// the DEVMODE through wDisplay.createDevMode; returns null when there is no monitor. A
        /// negative width or height takes the size of the first listed mode. Both values positive
        /// are used as given. Otherwise, for example a zero width, the size is left unset.
        /// </summary>
        private static DEVMODE? createDevMode(wDisplay.Monitor monitor, int width, int height, int frequency, int? positionX, int? positionY, int? rotation)
        {
            if (monitor == null) return null;

            int? _width = null, _height = null;
            if (width < 0 || height < 0)
            {
                if (monitor.devModes.Count > 0)
                {
                    _width = monitor.devModes[0].dmPelsWidth;
                    _height = monitor.devModes[0].dmPelsHeight;
                }
            }
            else if (width > 0 && height > 0)
            {
                _width = width;
                _height = height;
            }

            int? _frequency = null;
            // A negative frequency takes the rate of the first mode with the resolved size, or of
            // the first mode overall when no size was resolved. A positive frequency is used as
            // given, and zero leaves it unset. Example: width -1 and first mode 1920x1080 at 60Hz
            // give _width 1920 and _height 1080, and frequency -1 then picks the first 1920x1080
            // mode's rate.
            if (frequency < 0)
            {
                if (_width > 0 && _height > 0)
                {
                    List<DEVMODE> devModes = monitor.devModes.Where(i => i.dmPelsWidth == _width && i.dmPelsHeight == _height).ToList();
                    if (devModes.Count > 0) _frequency = devModes[0].dmDisplayFrequency;
                }
                else if (monitor.devModes.Count > 0)
                {
                    _frequency = monitor.devModes[0].dmDisplayFrequency;
                }
            }
            else if (frequency > 0) _frequency = frequency;

            // wGraphicAdapterConfigViewDlg.createDevMode와 같은 코드. 동기 요망.
            int? orientation = null;
            // Maps rotation 1..4 to orientation 0..3, so rotation 2 gives 1. A null, 0 or
            // out-of-range rotation leaves orientation unset.
            if (rotation >= 1 && rotation <= 4) orientation = rotation - 1;

            DEVMODE? targetDevMode = null;
            if (_width.HasValue || _height.HasValue || _frequency.HasValue)
            {
                // Fields that are still unset match any mode. If no mode matches, or nothing was
                // resolved, null is passed as the base mode.
                int targetIndex = monitor.devModes.FindIndex(i => (_width.HasValue ? i.dmPelsWidth == _width : true) && (_height.HasValue ? i.dmPelsHeight == _height : true)
                    && (_frequency.HasValue ? i.dmDisplayFrequency == _frequency : true));
                if (targetIndex != -1) targetDevMode = monitor.devModes[targetIndex]; // 해상도별 이미 지원하는 Hz를 최신거로 선택하도록.
            }

            return wDisplay.createDevMode(targetDevMode, monitor.adapter.deviceName, _width, _height, _frequency, positionX, positionY, orientation);
        }
    }
}
