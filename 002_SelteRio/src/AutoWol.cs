/*
 * Wakes client machines by Wake-on-LAN, at most one per call to check. Clients are visited in a
 * fresh random order on each call. The first eligible client gets a packet, is remembered in
 * clientNumberSet, and check returns. When a full pass finds no eligible client, or an exception
 * is thrown, the set is emptied so that every client can be woken again.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static wLibrary.wWmscMessage;
using wLibrary;
using ObvaZa;

namespace SelteRio
{
	public class AutoWol
	{
        /// <summary>
        /// Client numbers already sent a packet in the current round. A client is added even when
        /// sendWakeOnLan returns false.
        /// </summary>
        private static SortedSet<int> clientNumberSet = new SortedSet<int>();
        private static wRandom random = new wRandom();
        public static void check()
        {
            Server? server = App.serverGet(App.setting._serverId);
            if (server == null || server.isDisabled) return;
            var clients = App.store?.clients;
            if (clients == null) return;
            try
            {
                var seed = random.nextUInt64();
                // XOR with a per-call random seed shuffles the order, so the same client is not
                // always picked first.
                foreach (var client in clients.OrderBy(i => i.macNum ^ seed))
                {
                    if (client.autoWol && !ControllerThread.isClientOnline(client.number) && !clientNumberSet.Contains(client.number) && !(DbClient.get(client.number)?.isPowerSaving ?? false))
                    {
                        if (App.wmscServer?.sendWakeOnLan(client.macBytes) ?? false) Import.writeLog(string.Format("[AutoWol] Wake on lan. #{0}", client.number)); // Wake on LAN 성공
                        clientNumberSet.Add(client.number);
                        return;
                    }
                }
            }
            catch { }
            // Reached only when no client was woken.
            clientNumberSet.Clear();
        }
	}
}
