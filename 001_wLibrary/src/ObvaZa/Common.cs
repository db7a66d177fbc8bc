/*
 * Static helpers shared across the library: a byte hash, a Windows build string read from the
 * registry, and cleanup of CPU, GPU and NIC names for compact display. A process-wide map of named
 * timestamps backs a simple interval gate. isTimedout, setTimeout and resetTimeout all read or
 * write that one map, so two callers that use the same key share one interval.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;
using System.Windows.Media.TextFormatting;
using wLibrary;

namespace ObvaZa
{
  public class Common
  {
    /// <summary>
    /// Key to the last time in ms from wCommon.getTimerMs at which that key fired or was set.
    /// </summary>
    private static ConcurrentDictionary<string, int> timedoutMap = new ConcurrentDictionary<string, int>();

    /// <summary>
    /// Each step computes byte + hash * 65599 (since 64 + 65536 - 1 = 65599), with uint wraparound.
    /// For {1, 2} the hash is 1 and then 2 + 65599 = 65601. An empty array gives 0.
    /// </summary>
    public static uint getHashCode(byte[] bytes)
    {
      uint hash = 0;

      for (int i = 0; i < bytes.Length; i++)
        hash = bytes[i] + (hash << 6) + (hash << 16) - hash;

      return hash;
    }

    public static string getWindowsVersion()
    {
      try
      {
        // Reads CurrentBuild, a string, and UBR, a DWORD that comes back as int. Build "19045"
        // with UBR 1234 gives "19045.1234"; a missing key, a missing value or any exception gives
        // null.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
          string buildStr = key?.GetValue("CurrentBuild") as string;
          int? revisionInt = key?.GetValue("UBR") as int?;
          if (buildStr != null && revisionInt != null)
          {
            return string.Format("{0}.{1}", buildStr, revisionInt);
          }
        }
      }
      catch { }

      return null;
    }

    /// <summary>
    /// The first call for a key returns true and stores the time. Later calls return false until
    /// timeoutMs has passed since the stored time, then return true and store the new time. With
    /// 5000 and a stored 1000, a call at 4000 gives false and one at 6500 gives true.
    /// </summary>
    public static bool isTimedout(string key, int timeoutMs)
    {
      int nowMs = wLibrary.wCommon.getTimerMs();

      int timedMs;
      if (timedoutMap.TryGetValue(key, out timedMs) == true)
      {
        if (nowMs - timedMs < timeoutMs)
        {
          return false;
        }
        // Of callers racing on one key, only the one whose update lands gets true.
        return timedoutMap.TryUpdate(key, nowMs, timedMs);
      }

      // If another thread added the key first, this caller gets false.
      return timedoutMap.TryAdd(key, nowMs);

    }

    /// <summary>
    /// Removes vendor and generation prefixes, then collapses the spaces. "AMD Ryzen 7 5800X 8-Core
    /// Processor" becomes "5800X 8-Core". A null input skips the whole Replace chain.
    /// </summary>
    public static string removeCpuStr(string str)
    {
      return removeDoubleSpaces(str
        ?.Replace("AMD Ryzen 3 ", "")
        .Replace("AMD Ryzen 5 ", "")
        .Replace("AMD Ryzen 7 ", "")
        .Replace("AMD Ryzen 9 ", "")
        .Replace("with Radeon Graphics", "")
        .Replace("with Radeon Vega Graphics", "")
        .Replace("Intel Celeron ", "")
        .Replace("Intel Core ", "")
        .Replace("Intel Pentium ", "")
        .Replace("Intel Xeon ", "")
        .Replace("11th Gen ", "")
        .Replace("12th Gen ", "")
        .Replace("13th Gen ", "")
        .Replace("14th Gen ", "")
        .Replace("15th Gen ", "")
        .Replace(" Processor", "")
        );
    }

    /// <summary>
    /// Splitting with RemoveEmptyEntries drops leading, trailing and repeated spaces before the
    /// pieces are joined with one space.
    /// </summary>
    public static string removeDoubleSpaces(string str) => wLibrary.wCommon.arrayConcatenate(str?.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), " ", null);

    /// <summary>
    /// Matching is case-sensitive and also hits substrings. "Intel(R)" must come before "Intel", or
    /// "(R)" would be left behind. "NVIDIA GeForce RTX 3060" becomes "RTX 3060".
    /// </summary>
    public static string removeGpuStr(string str)
    {
      return removeDoubleSpaces(str
     ?.Replace("AMD", "")
        .Replace("Radeon", "")
        .Replace("NVIDIA", "")
        .Replace("GeForce", "")
        .Replace("Graphics", "")
        .Replace("Intel(R)", "")
        .Replace("Intel", "")
        .Trim());
    }

    /// <summary>
    /// "(R)" goes first so that "Intel(R)" keeps "Intel". "Intel(R) Ethernet Connection (7) I219-V"
    /// becomes "Intel I219-V".
    /// </summary>
    public static string removeNicStr(string str)
    {
      return removeDoubleSpaces(str
       ?.Replace("(R)", "")
      .Replace("Ethernet", "")
      .Replace("Gigabit", "")
      .Replace("Network", "")
      .Replace("Connection", "")
      .Replace("(2)", "")
      .Replace("(3)", "")
      .Replace("(4)", "")
      .Replace("(5)", "")
      .Replace("(6)", "")
      .Replace("(7)", "")
      .Replace("(8)", "")
      .Replace("(9)", "")
      .Replace("(10)", "")
      .Replace("(11)", "")
      .Replace("(12)", "")
      .Replace("(13)", "")
      .Replace("(14)", "")
      .Replace("(15)", "")
      .Replace("Family", "")
      .Replace("Controller", "")
      .Replace("Gaming", "")
      .Replace("Adapter", "")
      .Replace("GbE", "")
      .Replace("PCIe", "")
      .Replace("PCI-E", "")
      .Replace("(NDIS 6.30)", "")
      .Trim());
    }

    /// <summary>
    /// Each pass cuts from the first '(' to the next ')' and trims the ends. An unmatched '(' ends
    /// the loop. With nesting, "a (b (c) d) e" becomes "a  d) e". Inner double spaces are not
    /// collapsed.
    /// </summary>
    public static string removeParenthesis(string str)
    {
      if (str != null)
        while (true)
        {
          var start = str.IndexOf('(');
          if (start == -1)
            break;

          var stop = str.IndexOf(')', start + 1);
          if (stop == -1)
            break;

          str = (str.Substring(0, start) + (str.Length > stop + 1 ? str.Substring(stop + 1) : "")).Trim();
        }

      return str;
    }

    /// <summary>
    /// After removal, the next isTimedout for this key returns true at once.
    /// </summary>
    public static void resetTimeout(string key)
    {
      int timedMs;
      timedoutMap.TryRemove(key, out timedMs);
    }

    /// <summary>
    /// Overwrites the stamp, so the next isTimedout waits the full interval.
    /// </summary>
    public static void setTimeout(string key)
    {
      timedoutMap[key] = wLibrary.wCommon.getTimerMs();
    }
  }
}
