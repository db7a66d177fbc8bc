using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace SelteRio
{
    public class Setting
    {
        private static string jsonPath = Path.Combine(wLibrary.wCommon.baseDirectory, "SelteRio.json");

        public string _serverId;
        /// <summary>
        /// The management server, as "host" or "host:port", tried in order, and the password its
        /// replies are encrypted with (see EncDec).
        /// </summary>
        public string[] managementServerDomains = { "127.0.0.1" };
        public string managementServerPassword = "";

        private static ReaderWriterLock rwLock = new ReaderWriterLock();
        private static object saveLock = new object();

        public void load()
        {
            try
            {
                var s = JsonConvert.DeserializeObject<Setting>(File.ReadAllText(jsonPath));

                if (s != null)
                {
                    // The server id is kept uppercase so later comparisons do not depend on the
                    // case stored in the file.
                    s._serverId = s._serverId?.ToUpperInvariant();

                    App.setting = s;
                    // Saving right after load rewrites the file in the current format, with fields
                    // the file lacked written at their defaults.
                    App.setting.save();
                }
            }
            catch { }
        }

        public void save()
        {
            // Serialization (under the reader lock) and file writing both run under the save lock,
            // so saves never interleave and an older state is never written after a newer one.
            lock (saveLock)
            {
                rwLock.AcquireReaderLock(int.MaxValue);
                var json = JsonConvert.SerializeObject(App.setting, Formatting.Indented);
                rwLock.ReleaseReaderLock();

                try
                {
                    File.WriteAllText(jsonPath, json, Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
