using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using ObvaZa;
using wLibrary;

namespace SelteRio
{
	/// <summary>
	/// The service's work: starts the native module with its callbacks, the HTTP server and the
	/// server link, then calls the periodic jobs from one loop until stop.
	/// </summary>
	public static class ControllerThread
	{
		private static Thread thread;
		private static volatile bool isStopPending;
		private static AutoResetEvent wakeEvent = new AutoResetEvent(false);
		private static HttpServer httpServer;

		/// <summary>
		/// The module calls these through native function pointers, so they stay referenced here
		/// from Import.start until the module is unloaded.
		/// </summary>
		private static Delegate[] callbacks;

		/// <summary>
		/// Per client number, the reason of the reboot this server asked the client for (2 = auto
		/// reboot), until the module reports that the client rebooted.
		/// </summary>
		private static ConcurrentDictionary<int, int> rebootPendingMap = new ConcurrentDictionary<int, int>();

		/// <summary>
		/// Per client number, the timer milliseconds of the last payload the client sent this
		/// server over the link: its VHD file requests (VhdFileDownloadThread).
		/// </summary>
		private static ConcurrentDictionary<int, long> payloadTimeMap = new ConcurrentDictionary<int, long>();

		/// <summary>
		/// The folders that HttpServer serves to clients that update themselves (/Core/GetHashes).
		/// </summary>
		private static readonly string[] hashedFolders = { "EvriVex", "EvriVex_Debug", "PXE" };

		public static void start()
		{
			isStopPending = false;

			var version = new StringBuilder(1024);
			Import.initialize(version);
			Import.moduleVersion = version.ToString();
			Import.writeLog($"SelteRio is starting. (module {Import.moduleVersion})");

			Import.ClearClientRebootPending clearClientRebootPending = clientKey => rebootPendingMap.TryRemove(clientKey, out _);
			Import.GetClientOnlineCount getClientOnlineCount = serverId => App.store?.clients?.Count(i => isClientOnlineAt(serverId, i.number)) ?? 0;
			Import.IsClientOnline isClientOnline = isClientOnlineAt;
			Import.IsClientRebootPending isClientRebootPending = clientKey => rebootPendingMap.TryGetValue(clientKey, out var reason) ? reason : 0;
			Import.IsClientVhdTransfering isClientVhdTransfering = clientKey => payloadTimeMap.TryGetValue(clientKey, out var time) && wCommon.getTimerMsLong() - time < 10000;
			Import.IsServerOnline isServerOnline = ControllerThread.isServerOnline;
			Import.PushMessagePost pushMessagePost = ControllerThread.pushMessagePost;
			Import.RegisterClient registerClient = (mac, clientKey, localIp) => post("/Server/ClientRegister", $"mac={HttpUtility.UrlEncode(mac)}&number={clientKey}&localIp={wCommon.ipUIntToIpAddress(localIp)}", "GetInfo");
			Import.ResetTimeout resetTimeout = Common.resetTimeout;
			Import.SetIsPowerSaving setIsPowerSaving = (clientKey, isPowerSaving) => DbClient.get(clientKey).isPowerSaving = isPowerSaving;
			Import.SetParentKeys setParentKeys = parentKeys => post("/Server/SetParentKeys", "parentKeys=" + HttpUtility.UrlEncode(parentKeys), "GetInfo");
			callbacks = new Delegate[] { clearClientRebootPending, getClientOnlineCount, isClientOnline, isClientRebootPending, isClientVhdTransfering, isServerOnline, pushMessagePost, registerClient, resetTimeout, setIsPowerSaving, setParentKeys };
			Import.start(clearClientRebootPending, getClientOnlineCount, isClientOnline, isClientRebootPending, isClientVhdTransfering, isServerOnline, pushMessagePost, registerClient, resetTimeout, setIsPowerSaving, setParentKeys);

			httpServer = new HttpServer();
			httpServer.start(new IPEndPoint(IPAddress.Any, PacketCommon.portNumberForServerHttp));

			App.wmscServer = new wWmscServer(App.setting._serverId, () => App.store) { receivedCallback = onWmscReceived };
			App.wmscServer.start(new IPEndPoint(IPAddress.Any, PacketCommon.portNumberForServerDisk), PacketCommon.portNumberForServerDisk);

			foreach (var folder in hashedFolders)
				wHasher.add(folder, Path.Combine(wCommon.baseDirectory, folder));

			thread = new Thread(run) { IsBackground = true, Name = "ControllerThread" };
			thread.Start();
		}

		public static void stop()
		{
			isStopPending = true;
			wakeEvent.Set();
			thread?.Join();
			thread = null;

			httpServer?.stop();
			httpServer = null;

			App.wmscServer?.stop();
			App.wmscServer = null;

			// Last: nothing that calls into the module may run once it is unloaded.
			Import.stop();
			Import.deinitialize();
			Import.unload();
			callbacks = null;
		}

		/// <summary>
		/// Runs the loop at once instead of at the end of its wait, e.g. when a new store arrived.
		/// </summary>
		public static void setEvent()
		{
			wakeEvent.Set();
		}

		/// <summary>
		/// Each job skips itself while its last run is still going, and most are spaced out by a
		/// timeout; GetInfo and SetTime keep their own.
		/// </summary>
		private static void run()
		{
			while (!isStopPending)
			{
				try
				{
					GetInfo.get();
					GetClientLive.refresh();
					if (Common.isTimedout("GetDevices", 10000)) GetDevices.refresh();
					if (Common.isTimedout("GetCpuGpu", 1000)) GetCpuGpu.refresh();
					if (Common.isTimedout("GetDiskSize", 10000)) GetDiskSize.refresh();
					if (Common.isTimedout("GetDumpFiles", 60000)) GetDumpFiles.refresh();
					if (Common.isTimedout("DeleteOldLogs", 60 * 60 * 1000)) DeleteOldLogs.check();
					if (Common.isTimedout("DiskFiles", 5000))
					{
						DiskFiles.refresh();
						// Only disks still in the store are synced, see DiskFiles.sync.
						foreach (var disk in App.store?.disks?.ToArray() ?? [])
						{
							if (disk.type == Disk.Type.File && disk.path?.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase) == true)
								DiskFiles.sync(disk.key, disk.path);
						}
					}
					if (Common.isTimedout("WritebackFiles", 1000)) WritebackFiles.refresh();
					if (Common.isTimedout("AutoWol", 1000)) AutoWol.check();
					CheckServerOffline.check();
					SetTime.set();
				}
				catch (Exception e)
				{
					Import.writeLog(e, "ControllerThread");
				}

				wakeEvent.WaitOne(500);
			}
		}

		/// <summary>
		/// What the link hands the program. A client's power-saving notice (PowerCfg) marks it for
		/// AutoWol, and its payloads are VHD transfers: a request for a window of one of the store's
		/// VHD files is answered from this server's copy. A server's payload is an app packet; a
		/// writeback apply request in it holds the random key and the client number.
		/// </summary>
		private static void onWmscReceived(wWmscMessage message)
		{
			var client = message.from?.type == wWmscSocketType.Client ? App.store?.clients?.Find(i => message.from.Equals(i.socketId)) : null;
			switch (message.type)
			{
				case wWmscMessage.MessageType.PowerSaving:
					if (client != null) DbClient.get(client.number).isPowerSaving = true;
					break;
				case wWmscMessage.MessageType.Payload:
					if (client != null)
					{
						payloadTimeMap[client.number] = wCommon.getTimerMsLong();
						EvriVex.VhdFileDownloadThread.answer(message, name => App.store?.disks?.Find(i => i.type == Disk.Type.File && string.Equals(Path.GetFileName(i.filePath), name, StringComparison.OrdinalIgnoreCase))?.path,
							payload => App.wmscServer?.getSocket(message.from)?.send(new wWmscMessage { type = wWmscMessage.MessageType.Payload, from = App.wmscServer.id, to = message.from, data = payload }));
						break;
					}
					try
					{
						using (var packet = wPacket.createFromBytes(PacketCommon.signForApp, message.data ?? new byte[0]))
						{
							if (packet?.id == (byte)PacketCommon.Id.WritebackApplyRequest)
							{
								var randomKey = packet.readInt();
								WritebackFiles.syncAndApply(randomKey, packet.readInt());
							}
						}
					}
					catch (Exception e)
					{
						Import.writeLog(e, "Invalid payload from " + message.from);
					}
					break;
			}
		}

		/// <summary>
		/// This server is always online; a peer is while the link has its connection.
		/// </summary>
		public static bool isServerOnline(string serverId)
		{
			if (string.Equals(serverId, App.setting._serverId, StringComparison.OrdinalIgnoreCase)) return true;
			return App.wmscServer?.getSocket(App.serverGet(serverId)?.socketId) != null;
		}

		/// <summary>
		/// Online as the module or the link last saw it (GetClientLive).
		/// </summary>
		public static bool isClientOnline(int clientNumber)
		{
			return App.store?.getClientByNumber(clientNumber)?.live.isOnline ?? false;
		}

		/// <summary>
		/// Online at this server as it sees the client; at a peer as the peer last published it
		/// (ClientLive), while the peer is connected.
		/// </summary>
		private static bool isClientOnlineAt(string serverId, int clientNumber)
		{
			if (string.Equals(serverId, App.setting._serverId, StringComparison.OrdinalIgnoreCase)) return isClientOnline(clientNumber);
			var clientOnlineMap = isServerOnline(serverId) ? App.serverGet(serverId)?.live.clientOnlineMap : null;
			return clientOnlineMap != null && clientOnlineMap.TryGetValue(clientNumber, out var isOnline) && isOnline;
		}

		/// <summary>
		/// Remembers the reason of a reboot asked of a client, for the module's IsClientRebootPending.
		/// </summary>
		public static void setClientRebootPending(int clientNumber, int reason)
		{
			rebootPendingMap[clientNumber] = reason;
		}

		/// <summary>
		/// Posts a message of this server to the management server, e.g. an alert.
		/// </summary>
		public static void pushMessagePost(string message)
		{
			post("/Server/PushMessage", "message=" + HttpUtility.UrlEncode(message), null);
		}

		/// <summary>
		/// Posts a form with this server's id to the management server in the background. On
		/// success the timeout named resetKey is reset, so a job that depends on the change (GetInfo)
		/// runs at once.
		/// </summary>
		private static void post(string path, string content, string resetKey)
		{
			var serverId = App.setting._serverId;
			if (string.IsNullOrEmpty(serverId)) return;

			Task.Run(async () =>
			{
				var context = await wHttpClient.request("http", App.domainSet, path, null, new wHttpClientContext
				{
					requestContent = $"_id={HttpUtility.UrlEncode(serverId)}&{content}",
					requestTimeout = 10000
				});
				if (context.responseStatusCode != HttpStatusCode.OK)
				{
					Import.writeLog($"Failed to post {path}. ({context.responseStatusCode}){Environment.NewLine}{App.exceptionToString(context.responseException)}".TrimEnd());
					return;
				}
				if (resetKey != null)
				{
					Common.resetTimeout(resetKey);
					setEvent();
				}
			});
		}
	}
}
