/*
 * Watches the other servers in the store and posts an offline notice for any enabled server that
 * has been unreachable for at least 30000 timer units.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using wLibrary;
using static System.Net.Mime.MediaTypeNames;

namespace SelteRio
{
    public class CheckServerOffline
    {
        /// <summary>
        /// Last time each server id was seen online, in wCommon.getTimerMsLong units.
        /// </summary>
        static Dictionary<string, long> lastOnlineTimeMap = new Dictionary<string, long>();
        public static void check()
        {
            var servers = App.store?.servers;
            if (servers == null) return;

            var now = wCommon.getTimerMsLong();

            foreach(var server in servers)
            {
                // The local server always counts as online; any other server counts as online only
                // while the wmsc server holds a socket for it.
                if(App.setting._serverId == server._id || App.wmscServer?.getSocket(App.serverGet(server._id)?.socketId) != null)
                {
                    lastOnlineTimeMap[server._id] = now;
                }
                else
                {
                    // A server first seen offline gets the current time, so its 30000 wait starts
                    // from that moment.
                    if(!lastOnlineTimeMap.TryGetValue(server._id, out var lastOnlineTime))
                        lastOnlineTimeMap[server._id] = lastOnlineTime = now;

                    if(!server.isDisabled)
                    {
                        var diffMs = now - lastOnlineTime;
                        // The per-server isTimedout key limits how often each server's notice is
                        // posted. For example, a diff of 45000 shows as 45 in the message.
                        if(diffMs >= 30000 && ObvaZa.Common.isTimedout("ServerOffline_" + server._id, 60000))
                            ControllerThread.pushMessagePost(server._id + " 오프라인 (" + diffMs / 1000 + "초 지남)");
                    }
                }
            }
        }
    }
}
