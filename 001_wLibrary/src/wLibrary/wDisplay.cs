/*
 * Enumerates active display adapters and the monitors under each through the Win32 display-device
 * APIs, fills each monitor with its modes, current mode, desktop bounds, scaling ratio and
 * registry keys, and builds or applies new display modes. getAdapters is the entry point: it reads
 * the system DPI and the registry key list once, then walks adapters, the monitors under each
 * adapter, and their modes in nested loops. Each Monitor is linked back to its Adapter.
 * createDevMode produces a DEVMODE that set then passes to ChangeDisplaySettingsExW for one
 * adapter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace wLibrary {
  public class wDisplay {
    /// <summary>
    /// One display adapter as reported by EnumDisplayDevicesW with a null device name; getAdapters
    /// builds these only for adapters flagged ACTIVE.
    /// </summary>
    public class Adapter {
      public string deviceId;
      public string deviceKey;
      public string deviceName;
      public string deviceString;
      public int index;
      /// <summary>
      /// Derived from stateFlags on every read, so it follows any later change to stateFlags.
      /// </summary>
      public bool isPrimary => stateFlags.HasFlag(wImport.DISPLAY_DEVICE_STATE_FLAG.PRIMARY_DEVICE);
      public List<Monitor> monitors;

      public wImport.DISPLAY_DEVICE_STATE_FLAG stateFlags;

      public override string ToString() {
        // Shows the adapter text, its device name and the monitor count, e.g. an adapter with two
        // monitors ends in @2; monitors must be non-null here.
        return string.Format("{0} ({1}) @{2}", deviceString, deviceName, monitors.Count);
      }
    }

    /// <summary>
    /// One monitor found by enumerating devices under its adapter's device name; adapter points
    /// back to the owning Adapter.
    /// </summary>
    public class Monitor {
      public Adapter adapter;
      /// <summary>
      /// Desktop rectangle built from the current mode's position and pixel size.
      /// </summary>
      public Rectangle bounds;
      public string deviceId;

      public string deviceKey;
      public string deviceName;
      public string deviceString;

      public wImport.DEVMODE devModeCurrent;
      /// <summary>
      /// Modes read through the owning adapter's name that have a refresh rate of at least 60 Hz,
      /// in the order left by Sort.
      /// </summary>
      public List<wImport.DEVMODE> devModes;
      public int index;

      /// <summary>
      /// System DPI scale divided by scalingRatio, e.g. 144 DPI with a ratio of 1 gives 1.5; stays
      /// 0 when no ratio was found.
      /// </summary>
      public float realDpi;
      /// <summary>
      /// Registry entry whose classKey equals the Class part of this monitor's deviceKey, or null
      /// when none matched.
      /// </summary>
      public RegKey regKey;

      /// <summary>
      /// Width of the monitor rectangle divided by the current mode's pixel width; 0 when either
      /// query failed or was skipped.
      /// </summary>
      public float scalingRatio;

      public wImport.DISPLAY_DEVICE_STATE_FLAG stateFlags;

      public override string ToString() {
        // realDpi prints as a percentage, e.g. 1.5 prints as 150%; the trailing count is 0 when
        // devModes is null.
        return string.Format("{0} ({1}x{2} {3}hz {4:N0}%) @{5}", deviceString, devModeCurrent.dmPelsWidth, devModeCurrent.dmPelsHeight,
          devModeCurrent.dmDisplayFrequency, realDpi * 100f, devModes?.Count ?? 0);
      }
    }

    /// <summary>
    /// Registry locations for one monitor: classKey is Class\ plus a Driver value, enumKey is a
    /// path under Enum, and deviceClassKey is a subkey name under the device class key read in
    /// getRegKeys; any of them may be null.
    /// </summary>
    public class RegKey {
      public string classKey;
      public string deviceClassKey;
      public string enumKey;
    }

    /// <summary>
    /// Mode description ordered by descending width, then height, then bits, then frequency, so a
    /// sort puts the largest and fastest mode first.
    /// </summary>
    public class Resolution : IComparable<Resolution> {
      public int bits;
      public int frequency;
      public int height;
      public int width;

      /// <summary>
      /// Returns -1 when this mode ranks higher, so 1920x1080 sorts before 1280x720 and, at equal
      /// size and bits, 144 Hz sorts before 60 Hz; that must be non-null.
      /// </summary>
      public int CompareTo(Resolution that) {
        if (width > that.width) {
          return -1;
        }

        if (width < that.width) {
          return 1;
        }

        if (height > that.height) {
          return -1;
        }

        if (height < that.height) {
          return 1;
        }

        if (bits > that.bits) {
          return -1;
        }

        if (bits < that.bits) {
          return 1;
        }

        if (frequency > that.frequency) {
          return -1;
        }

        if (frequency < that.frequency) {
          return 1;
        }

        return 0;
      }

      public override string ToString() {
        return $"{width}x{height}x{bits} {frequency}hz";
      }
    }

    /// <summary>
    /// Walks adapter indexes upward until EnumDisplayDevicesW fails. Inactive adapters are skipped
    /// but still advance the index, so Adapter.index is the API index, not a position in the
    /// returned list.
    /// </summary>
    public static List<Adapter> getAdapters() {
      // Read once and shared by every monitor's realDpi calculation.
      uint dpiSystem = wImport.GetDpiForSystem();
      List<RegKey> regKeys = getRegKeys();

      List<Adapter> adapters = new List<Adapter>();

      {
        int index = 0;
        wImport.DISPLAY_DEVICEW dd;
        dd = new wImport.DISPLAY_DEVICEW();
        // The API needs cb set to the structure size before each call, which is why dd is rebuilt
        // and resized after every use.
        dd.cb = Marshal.SizeOf(typeof(wImport.DISPLAY_DEVICEW));
        while (wImport.EnumDisplayDevicesW(null, index, ref dd, 0)) {
          if (dd.StateFlags.HasFlag(wImport.DISPLAY_DEVICE_STATE_FLAG.ACTIVE)) {
            Adapter adapter = new Adapter {
              deviceId = dd.DeviceID,
              deviceKey = dd.DeviceKey,
              deviceName = dd.DeviceName,
              deviceString = dd.DeviceString,
              index = index,
              monitors = new List<Monitor>(),
              stateFlags = dd.StateFlags
            };
            adapters.Add(adapter);

            int monitorIndex = 0;
            // dd is reused for the monitor loop, so the outer loop must reset it again before its
            // next call.
            dd = new wImport.DISPLAY_DEVICEW();
            dd.cb = Marshal.SizeOf(typeof(wImport.DISPLAY_DEVICEW));
            while (wImport.EnumDisplayDevicesW(adapter.deviceName, monitorIndex, ref dd, 0)) {
              Monitor monitor = new Monitor {
                adapter = adapter,
                deviceId = dd.DeviceID,
                deviceKey = dd.DeviceKey,
                deviceName = dd.DeviceName,
                deviceString = dd.DeviceString,
                devModes = new List<wImport.DEVMODE>(),
                index = monitorIndex,
                stateFlags = dd.StateFlags
              };
              adapter.monitors.Add(monitor);

              // Cuts the driver key from Class onward, e.g. ...\Control\Class\{guid}\0004 becomes
              // Class\{guid}\0004, the same form as RegKey.classKey; when the marker is absent
              // classKey is null and Find compares against null.
              int classIndex = monitor.deviceKey.IndexOf("\\Class\\");
              string classKey = classIndex >= 0 ? monitor.deviceKey.Substring(classIndex + 1) : null;
              monitor.regKey = regKeys.Find(k => k.classKey == classKey);

              int devModeIndex = 0;
              {
                wImport.DEVMODE dm;
                dm = new wImport.DEVMODE();
                dm.dmSize = (short)Marshal.SizeOf(typeof(wImport.DEVMODE));
                // Modes are queried by the adapter's device name, so every monitor of one adapter
                // gets the same list; modes below 60 Hz are dropped.
                while (wImport.EnumDisplaySettingsW(adapter.deviceName, devModeIndex, ref dm)) {
                  if (dm.dmDisplayFrequency >= 60) {
                    monitor.devModes.Add(dm);
                  }

                  devModeIndex++;
                  // A fresh DEVMODE per mode keeps each stored copy separate and resets dmSize for
                  // the next call.
                  dm = new wImport.DEVMODE();
                  dm.dmSize = (short)Marshal.SizeOf(typeof(wImport.DEVMODE));
                }
              }
              monitor.devModes.Sort();

              monitor.devModeCurrent = new wImport.DEVMODE();
              monitor.devModeCurrent.dmSize = (short)Marshal.SizeOf(typeof(wImport.DEVMODE));
              // The result of this call is not checked; the width and height test below is what
              // skips the scaling step for a mode with no size.
              wImport.EnumDisplaySettingsW(adapter.deviceName, wImport.ENUM_CURRENT_SETTINGS, ref monitor.devModeCurrent);

              monitor.bounds = new Rectangle {
                X = monitor.devModeCurrent.dmPositionX,
                Y = monitor.devModeCurrent.dmPositionY,
                Width = monitor.devModeCurrent.dmPelsWidth,
                Height = monitor.devModeCurrent.dmPelsHeight
              };

              Rectangle r = monitor.bounds;
              if (r.Width > 0 && r.Height > 0) {
                // The rectangle's centre, e.g. (960,540) for a 1920x1080 monitor at the origin,
                // picks the monitor handle; flag 0 makes the lookup return no handle for a point
                // outside every monitor.
                IntPtr hMonitor = wImport.MonitorFromPoint(new wImport.POINT { x = r.X + r.Width / 2, y = r.Y + r.Height / 2 }, 0);
                if (hMonitor.ToInt64() != 0) {
                  monitor.scalingRatio = getMonitorScalingRatio(hMonitor);
                  // Guards the division below; a ratio of 0 leaves realDpi at 0.
                  if (monitor.scalingRatio > 0f) {
                    monitor.realDpi = dpiSystem / 96f / monitor.scalingRatio;
                  }
                }
              }
              monitorIndex++;
              dd = new wImport.DISPLAY_DEVICEW();
              dd.cb = Marshal.SizeOf(typeof(wImport.DISPLAY_DEVICEW));
            }
          }
          index++;
          dd = new wImport.DISPLAY_DEVICEW();
          dd.cb = Marshal.SizeOf(typeof(wImport.DISPLAY_DEVICEW));
        }
      }

      return adapters;
    }

    // monitorRect.width / DEVMODE dmPelsWidth
    // user's scaling ratio
    private static float getMonitorScalingRatio(IntPtr hMonitor) {
      // Returns 0 when either API call fails. The mode is read by the device name that
      // GetMonitorInfoW reports for the handle, not by the adapter name.
      wImport.MONITORINFOEXW mi;
      mi = new wImport.MONITORINFOEXW();
      mi.cbSize = Marshal.SizeOf(typeof(wImport.MONITORINFOEXW));
      if (!wImport.GetMonitorInfoW(hMonitor, ref mi)) {
        return 0f;
      }

      wImport.DEVMODE dm = new wImport.DEVMODE();
      dm.dmSize = (short)Marshal.SizeOf(typeof(wImport.DEVMODE));
      if (!wImport.EnumDisplaySettingsW(mi.szDevice, wImport.ENUM_CURRENT_SETTINGS, ref dm)) {
        return 0f;
      }

      // Worked example: a monitor rectangle 1280 wide over a 2560-pixel mode gives 1280 / 2560 =
      // 0.5.
      return (mi.rcMonitor.right - mi.rcMonitor.left) / (float)dm.dmPelsWidth;
    }

    /// <summary>
    /// Builds monitor registry paths in two passes. Each pass swallows any exception and keeps
    /// whatever it added before the failure. The second pass merges into first-pass entries by
    /// enumKey.
    /// </summary>
    private static List<RegKey> getRegKeys() {
      List<RegKey> regKeys = new List<RegKey>();

      // ClassGUID + InstanceId
      try {
        // HKLM\SYSTEM\CurrentControlSet\Enum\DISPLAY\GSM59A0\5&1DD78B7&0&UID28808 
        // Driver = {4d36e96e-e325-11ce-bfc1-08002be10318}\0004
        using (RegistryKey displayKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY")) {
          // Walks each model key and each instance key under it; instances without a Driver string
          // are skipped.
          foreach (string subKeyName in displayKey.GetSubKeyNames()) {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{subKeyName}")) {
              foreach (string innerSubKeyName in subKey.GetSubKeyNames()) {
                using (RegistryKey innerSubKey = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{subKeyName}\{innerSubKeyName}")) {
                  string driver = innerSubKey?.GetValue("Driver") as string;
                  if (driver == null) {
                    continue;
                  }

                  // classKey takes the same Class\... form that getAdapters cuts from a monitor's
                  // deviceKey, so the two can be compared directly.
                  regKeys.Add(new RegKey {
                    classKey = "Class\\" + driver,
                    enumKey = $@"Enum\DISPLAY\{subKeyName}\{innerSubKeyName}"
                  });
                }
              }
            }
          }
        }
      } catch (Exception) {
      }

      // {e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}
      try {
        // A missing key leaves displayClassKey null, and the resulting exception ends this pass.
        using (RegistryKey displayClassKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}")) {
          foreach (string subKeyName in displayClassKey.GetSubKeyNames()) {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}}\{subKeyName}")) {
              string deviceInstance = subKey?.GetValue("DeviceInstance") as string;
              if (deviceInstance == null) {
                continue;
              }

              // Prefixing Enum\ puts the instance path in the same form as the first pass's
              // enumKey so the two can be matched.
              string enumKey = "Enum\\" + deviceInstance;
              RegKey regKey = regKeys.Find(i => i.enumKey == enumKey);
              if (regKey != null) {
                regKey.deviceClassKey = subKeyName;
              } else {
                // An instance with no first-pass entry still gets a RegKey, with classKey left
                // null.
                regKeys.Add(new RegKey {
                  deviceClassKey = subKeyName,
                  enumKey = enumKey
                });
              }
            }
          }
        }
      } catch (Exception) {
      }

      return regKeys;
    }

    /// <param name="oldDevMode">if null get current mode via API</param>
    public static wImport.DEVMODE? createDevMode(wImport.DEVMODE? oldDevMode, string monitorDeviceName, int? width, int? height, int? frequency, int? positionX, int? positionY, int? orientation) {
      // Starts from a copy of the given mode or, when it is null, from the current mode read by
      // monitorDeviceName, returning null if that read fails. Each requested change then sets its
      // value and the matching dmFields bit.
      wImport.DEVMODE newMode;
      if (oldDevMode != null) {
        newMode = oldDevMode.Value;
      } else {
        newMode = new wImport.DEVMODE();
        newMode.dmSize = (short)Marshal.SizeOf(typeof(wImport.DEVMODE));
        if (!wImport.EnumDisplaySettingsW(monitorDeviceName, wImport.ENUM_CURRENT_SETTINGS, ref newMode)) {
          return null;
        }
      }

      // Null or non-positive sizes are ignored because lifted comparisons with null are false; a
      // new size also forces 32 bits per pixel.
      if (width > 0 && height > 0) {
        newMode.dmPelsWidth = width.Value;
        newMode.dmPelsHeight = height.Value;
        newMode.dmBitsPerPel = 32;
        newMode.dmFields |= wImport.DM.PELSWIDTH | wImport.DM.PELSHEIGHT | wImport.DM.BITSPERPEL;
      }

      // A null or non-positive frequency leaves the refresh rate as it was.
      if (frequency > 0) {
        newMode.dmDisplayFrequency = frequency.Value;
        newMode.dmFields |= wImport.DM.DISPLAYFREQUENCY;
      }

      // Both coordinates are required, and 0 is accepted here, unlike width and height.
      if (positionX != null && positionY != null) {
        newMode.dmPositionX = positionX.Value;
        newMode.dmPositionY = positionY.Value;
        newMode.dmFields |= wImport.DM.POSITION;
      }

      if (orientation != null) {
        // Orientations of equal parity share the width and height order. Going from 0 to 1 turns
        // 1920x1080 into 1080x1920, while going from 0 to 2 keeps it. The swap acts on the size
        // already chosen above.
        int currentParity = newMode.dmDisplayOrientation % 2;
        int? newParity = orientation % 2;
        if (currentParity != newParity) {
          int tmp = newMode.dmPelsHeight;
          newMode.dmPelsHeight = newMode.dmPelsWidth;
          newMode.dmPelsWidth = tmp;
        }

        newMode.dmDisplayOrientation = orientation.Value;
        newMode.dmFields |= 1;
      }

      return newMode;
    }

    /// <summary>
    /// Applies devMode to one adapter and returns the ChangeDisplaySettingsExW result code. With
    /// the no-reset flag the change is stored but not shown until a separate call applies pending
    /// settings, so several monitors can be set before one apply. isPrimary adds the set-primary
    /// flag.
    /// </summary>
    public static int set(string adapterDeviceName, wImport.DEVMODE devMode, bool isPrimary) {
      // CDS_UPDATEREGISTRY, CDS_GLOBAL, CDS_NORESET
      uint flags = 0x00000001 | 0x00000008 | 0x10000000;

      if (isPrimary) {
        flags |= wImport.CDS_SET_PRIMARY;
      }

      return wImport.ChangeDisplaySettingsExW(adapterDeviceName, ref devMode, IntPtr.Zero, flags, IntPtr.Zero);
    }
  }
}
