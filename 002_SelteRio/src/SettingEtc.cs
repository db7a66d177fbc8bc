/*
 * Stores two per-client maps keyed by client number, one for disk-file hash values and one for
 * hardware config strings. Lookups read them under a shared reader lock. load seeds the etc JSON
 * file from the main settings file when it does not yet exist, reads it, fills in any map left
 * null and replaces App.settingEtc.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace SelteRio
{
    public class SettingEtc
    {
        public SortedDictionary<int, uint> clientDiskFilesHashMap = new SortedDictionary<int, uint>();
        public SortedDictionary<int, string> clientHardwareConfigMap = new SortedDictionary<int, string>();

        public static string jsonPath = Path.Combine(wLibrary.wCommon.baseDirectory, "SelteRioEtc.json");

        private static ReaderWriterLock rwLock = new ReaderWriterLock();
        private static object saveLock = new object();

        /// <summary>
        /// A number with no entry returns 0, the uint default; the hardware config lookup returns
        /// null in the same case.
        /// </summary>
        public uint getClientDiskFilesHash(int number)
        {
            rwLock.AcquireReaderLock(int.MaxValue);
            clientDiskFilesHashMap.TryGetValue(number, out var value);
            rwLock.ReleaseReaderLock();
            return value;
        }

        public string getClientHardwareConfig(int number)
        {
            rwLock.AcquireReaderLock(int.MaxValue);
            clientHardwareConfigMap.TryGetValue(number, out var value);
            rwLock.ReleaseReaderLock();
            return value;
        }

        public void load()
        {
            try
            {
                // Overwrite is false, so the copy only happens when the etc file is missing and
                // the exception otherwise is swallowed; JSON properties that SettingEtc lacks are
                // ignored by Newtonsoft.
                try { File.Copy(wLibrary.wCommon.baseDirectory + "SelteRio.json", jsonPath, false); }
                catch { }

                var s = JsonConvert.DeserializeObject<SettingEtc>(File.ReadAllText(jsonPath));

                if (s != null)
                {
                    // The JSON may omit or null the maps, so each is replaced with an empty one
                    // and the getters never see null.
                    if (s.clientDiskFilesHashMap == null)
                        s.clientDiskFilesHashMap = new SortedDictionary<int, uint>();

                    if (s.clientHardwareConfigMap == null)
                        s.clientHardwareConfigMap = new SortedDictionary<int, string>();

                    App.settingEtc = s;
                }
            }
            catch { }
        }
    }
}
