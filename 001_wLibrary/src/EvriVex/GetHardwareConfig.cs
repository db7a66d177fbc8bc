/*
 * Writes the registry subkey named by HardwareConfig's LastConfig value as .reg-format text, drops
 * the Id and LastUse value lines, and stores the result in App.hardwareConfig. Any exception,
 * including a missing HardwareConfig key, is swallowed and leaves App.hardwareConfig unchanged.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using wLibrary;

namespace EvriVex
{
    public class GetHardwareConfig
    {
        public static void get()
        {
            try
            {
                using (var regHardwareConfig = Registry.LocalMachine.OpenSubKey(@"SYSTEM\HardwareConfig"))
                {
                    string lastConfig = regHardwareConfig.GetValue("LastConfig") as string;
                    if (lastConfig == null)
                    {
                        return;
                    }

                    using (var regHardwareConfigItem = regHardwareConfig.OpenSubKey(lastConfig))
                    {
                        var sb = new System.Text.StringBuilder();
                        sb.AppendLine(@"Windows Registry Editor Version 5.00");
                        sb.AppendLine();
                        sb.AppendLine(@"[" + regHardwareConfig.Name + @"]");
                        // Embedded quotes are backslash-escaped, as the .reg string syntax
                        // requires.
                        sb.AppendLine(@"""LastConfig""=""" + lastConfig.Replace("\"", "\\\"") + @"""");
                        sb.AppendLine();

                        wRegistry.toString(regHardwareConfigItem, sb);
                        // Splits on CRLF, drops lines starting with "Id"= or "LastUse"=
                        // (case-insensitive), then rejoins with CRLF.
                        App.hardwareConfig = sb.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None).Where(i => !i.StartsWith(@"""Id""=", StringComparison.OrdinalIgnoreCase) && !i.StartsWith(@"""LastUse""=", StringComparison.OrdinalIgnoreCase)).ToArray().arrayConcatenate("\r\n");
                    }
                }
            }
            catch
            {
            }
        }
    }
}
