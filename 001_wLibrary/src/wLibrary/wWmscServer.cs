using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ObvaZa;

namespace wLibrary
{
	/// <summary>
	/// The server end of the link: one TCP connection per peer server or client, each known by its
	/// wWmscId once its hello is accepted. Of two servers, the one whose _id sorts first connects to
	/// the other at its bindIp and peerPort, so each pair has one connection.
	/// </summary>
	public class wWmscServer : wThread
	{
		const int timeoutMs = 10000;

		/// <summary>
		/// Messages the link itself does not handle (payloads for this server, power saving) go
		/// here, with message.from set to the sending peer.
		/// </summary>
		public Action<wWmscMessage> receivedCallback;
		public IPEndPoint localIpEndPoint;
		public wWmscId id;
		Func<Store> getStore;
		int peerPort;
		TcpListener tcpListener;
		ConcurrentDictionary<wWmscSocket, bool> sockets = new ConcurrentDictionary<wWmscSocket, bool>();
		ConcurrentDictionary<wWmscId, wWmscSocket> socketMap = new ConcurrentDictionary<wWmscId, wWmscSocket>();
		ConcurrentDictionary<string, bool> connectingServerIds = new ConcurrentDictionary<string, bool>();
		volatile HashSet<wWmscId> clientIds = new HashSet<wWmscId>();
		wSocketBroadcaster socketBroadcaster = new wSocketBroadcaster();

		/// <summary>
		/// Server _id / key / data: what each server published, this one's own data included.
		/// </summary>
		Dictionary<string, Dictionary<string, byte[]>> sharedDataMap = new Dictionary<string, Dictionary<string, byte[]>>();

		public wWmscServer(string serverId, Func<Store> getStore)
		{
			id = wWmscId.fromServerId(serverId);
			this.getStore = getStore;
		}

		public void start(IPEndPoint localIpEndPoint, int peerPort)
		{
			this.peerPort = peerPort;
			tcpListener = new TcpListener(localIpEndPoint);
			tcpListener.Start();
			this.localIpEndPoint = (IPEndPoint)tcpListener.LocalEndpoint;
			new Thread(acceptThread) { IsBackground = true, Name = $"wWmscServer accept {this.localIpEndPoint}" }.Start();
			// Wake-on-LAN goes out on the addresses the link listens on.
			socketBroadcaster.start(new IPEndPoint(localIpEndPoint.Address, 0));
			start($"wWmscServer {this.localIpEndPoint}", true);
		}

		public void stop()
		{
			stop(true);
			tcpListener?.Stop();
			foreach(var socket in sockets.Keys)
			{
				socket.close();
			}
			socketBroadcaster.stop();
		}

		public wWmscSocket getSocket(wWmscId id)
		{
			return id != null && socketMap.TryGetValue(id, out var socket) && socket.isOpen ? socket : null;
		}

		public IPEndPoint getSocketRemoteIpEndPoint(wWmscId id)
		{
			return getSocket(id)?.remoteIpEndPoint;
		}

		/// <summary>
		/// Publishes this server's data under the key to every peer server; null clears the key.
		/// </summary>
		public void setSharedData(string key, byte[] data)
		{
			var message = new wWmscMessage { type = wWmscMessage.MessageType.SharedData, key = key, data = data };
			// Under the lock, so a peer that says hello meanwhile gets either this data or the
			// older data followed by this.
			lock(sharedDataMap)
			{
				putSharedData(id.key, key, data);
				foreach(var socket in socketMap.Values)
				{
					if(socket.id.type == wWmscSocketType.Server)
					{
						socket.send(message);
					}
				}
			}
		}

		/// <summary>
		/// Only clients with these MACs are accepted; connected ones no longer listed are dropped.
		/// Called with each new store, so the new store's servers and clients get the socket ids and
		/// live maps of the peers already connected.
		/// </summary>
		public void setClientMacs(IEnumerable<byte[]> macs)
		{
			var ids = new HashSet<wWmscId>(macs.Select(wWmscId.fromMac).Where(i => i != null));
			clientIds = ids;
			foreach(var socket in socketMap.Values)
			{
				if(socket.id.type == wWmscSocketType.Client && !ids.Contains(socket.id))
				{
					socket.close();
				}
			}

			var store = getStore();
			foreach(var socketId in socketMap.Keys)
			{
				assignSocketId(store, socketId, true);
			}
			foreach(var server in store?.servers ?? new List<Server>())
			{
				if(server._id != id.key)
				{
					applySharedData(server);
				}
			}
		}

		public bool sendWakeOnLan(byte[] mac)
		{
			return socketBroadcaster.sendWakeOnLan(mac);
		}

		public void sendRebootRequest(List<wWmscId> socketIds, int reason)
		{
			var message = new wWmscMessage { type = wWmscMessage.MessageType.RebootRequest, from = id, value = reason };
			foreach(var socketId in socketIds)
			{
				getSocket(socketId)?.send(message);
			}
		}

		/// <summary>
		/// DiskFiles layout: int count, then per file a ushort-length name and the last-write ticks.
		/// </summary>
		public void onReceivedSharedDataDiskFiles(Server server)
		{
			if(server?.live == null) return;
			var data = getSharedData(server._id, "DiskFiles");
			var diskFileTimeMap = data == null ? null : new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
			read(data, (stream) => readTimeMap(stream, diskFileTimeMap));
			server.live.diskFileTimeMap = diskFileTimeMap;
		}

		/// <summary>
		/// ClientLive layout: int count, then per client the module-online flag, the wmsc-online flag
		/// and the number. clientOnlineMap keeps whether either flag is set.
		/// </summary>
		public void onReceivedSharedDataClientLive(Server server)
		{
			if(server?.live == null) return;
			var data = getSharedData(server._id, "ClientLive");
			var clientOnlineMap = data == null ? null : new Dictionary<int, bool>();
			read(data, (stream) =>
			{
				for(int i = 0, count = stream.readInt(); i < count; i++)
				{
					var isOnline = stream.readBool() | stream.readBool();
					clientOnlineMap[stream.readInt()] = isOnline;
				}
			});
			server.live.clientOnlineMap = clientOnlineMap;
		}

		/// <summary>
		/// WritebackFiles layout: the DiskFiles layout for the writeback files, then int count and
		/// per context the client number and a byte-length status string.
		/// </summary>
		public void onReceivedSharedDataWritebackFiles(Server server)
		{
			if(server?.live == null) return;
			var data = getSharedData(server._id, "WritebackFiles");
			var writebackFileTimeMap = data == null ? null : new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
			var syncAndApplyMessageMap = data == null ? null : new Dictionary<int, string>();
			read(data, (stream) =>
			{
				readTimeMap(stream, writebackFileTimeMap);
				for(int i = 0, count = stream.readInt(); i < count; i++)
				{
					var clientNumber = stream.readInt();
					syncAndApplyMessageMap[clientNumber] = stream.readStringByteLength();
				}
			});
			server.live.writebackFileTimeMap = writebackFileTimeMap;
			server.live.syncAndApplyMessageMap = syncAndApplyMessageMap;
		}

		static void readTimeMap(wStream stream, Dictionary<string, long> map)
		{
			for(int i = 0, count = stream.readInt(); i < count; i++)
			{
				var name = stream.readStringUShortLength();
				map[name] = stream.readLong();
			}
		}

		/// <summary>
		/// Data cut short (a publisher that failed partway) keeps what was read before the end.
		/// </summary>
		static void read(byte[] data, Action<wStream> action)
		{
			if(data == null) return;
			try
			{
				using(var stream = new wStream(data, 0, data.Length))
				{
					action(stream);
				}
			}
			catch
			{
			}
		}

		void putSharedData(string serverId, string key, byte[] data)
		{
			lock(sharedDataMap)
			{
				if(!sharedDataMap.TryGetValue(serverId, out var map))
				{
					sharedDataMap[serverId] = map = new Dictionary<string, byte[]>();
				}
				if(data == null)
				{
					map.Remove(key);
				}
				else
				{
					map[key] = data;
				}
			}
		}

		byte[] getSharedData(string serverId, string key)
		{
			lock(sharedDataMap)
			{
				return serverId != null && sharedDataMap.TryGetValue(serverId, out var map) && map.TryGetValue(key, out var data) ? data : null;
			}
		}

		void applySharedData(Server server)
		{
			onReceivedSharedDataDiskFiles(server);
			onReceivedSharedDataClientLive(server);
			onReceivedSharedDataWritebackFiles(server);
		}

		static Server findServer(Store store, string serverId)
		{
			return store?.servers?.FirstOrDefault(i => i._id == serverId);
		}

		static Client findClient(Store store, wWmscId id)
		{
			return store?.clients?.FirstOrDefault(i => id.Equals(wWmscId.fromMac(i.macBytes)));
		}

		/// <summary>
		/// Sets the socketId of the store's server or client with this id: the id while it is
		/// connected, null after.
		/// </summary>
		void assignSocketId(Store store, wWmscId id, bool isConnected)
		{
			if(id.type == wWmscSocketType.Server)
			{
				var server = findServer(store, id.key);
				if(server != null) server.socketId = isConnected ? id : null;
			}
			else
			{
				var client = findClient(store, id);
				if(client != null) client.socketId = isConnected ? id : null;
				if(client != null) client.linkSpeed = isConnected && socketMap.TryGetValue(id, out var socket) ? socket.linkSpeed : 0;
			}
		}

		void acceptThread()
		{
			try
			{
				while(true)
				{
					add(tcpListener.AcceptTcpClient());
				}
			}
			catch
			{
				// The listener was stopped.
			}
		}

		wWmscSocket add(TcpClient tcpClient)
		{
			var socket = new wWmscSocket(tcpClient, onReceived, onClosed);
			sockets[socket] = true;
			socket.start();
			return socket;
		}

		void connectThread(string serverId, IPAddress address)
		{
			try
			{
				var tcpClient = new TcpClient(address.AddressFamily);
				if(!tcpClient.ConnectAsync(address, peerPort).Wait(timeoutMs))
				{
					tcpClient.Close();
					return;
				}
				var socket = add(tcpClient);
				socket.helloSent = true;
				socket.send(new wWmscMessage { type = wWmscMessage.MessageType.Hello, from = id });
			}
			catch
			{
			}
			finally
			{
				connectingServerIds.TryRemove(serverId, out _);
			}
		}

		void onReceived(wWmscSocket socket, wWmscMessage message)
		{
			if(message.type == wWmscMessage.MessageType.Hello)
			{
				socket.linkSpeed = message.value * 1000000L;
				onHello(socket, message.from);
				return;
			}
			if(socket.id == null) return;

			// A client's messages carry its own id; a peer server's keep the id of whoever sent them
			// first.
			if(socket.id.type == wWmscSocketType.Client)
			{
				message.from = socket.id;
				var client = findClient(getStore(), socket.id);
				if(client?.live != null) client.live.lastOnlineTimeFromWmsc = wCommon.getTimerMsLong();
			}

			switch(message.type)
			{
				case wWmscMessage.MessageType.SharedData:
					if(socket.id.type != wWmscSocketType.Server) break;
					putSharedData(socket.id.key, message.key, message.data);
					var server = findServer(getStore(), socket.id.key);
					switch(message.key)
					{
						case "DiskFiles": onReceivedSharedDataDiskFiles(server); break;
						case "ClientLive": onReceivedSharedDataClientLive(server); break;
						case "WritebackFiles": onReceivedSharedDataWritebackFiles(server); break;
					}
					break;

				case wWmscMessage.MessageType.Payload:
					// A payload for another peer is passed on to it; one for this server (or no one)
					// goes to the program.
					if(message.to != null && !message.to.Equals(id))
					{
						getSocket(message.to)?.send(message);
						break;
					}
					receivedCallback?.Invoke(message);
					break;

				case wWmscMessage.MessageType.PowerSaving:
					receivedCallback?.Invoke(message);
					break;
			}
		}

		/// <summary>
		/// A server is accepted when this server's store lists its _id, a client when its MAC is
		/// among the client MACs. A newer connection of the same peer replaces the older one.
		/// </summary>
		void onHello(wWmscSocket socket, wWmscId peerId)
		{
			if(socket.id != null || peerId == null || peerId.Equals(id)) return;

			var store = getStore();
			var isAccepted = peerId.type == wWmscSocketType.Server ? findServer(store, peerId.key) != null : clientIds.Contains(peerId);
			if(!isAccepted)
			{
				socket.close();
				return;
			}

			socket.id = peerId;
			var oldSocket = socketMap.TryGetValue(peerId, out var mappedSocket) ? mappedSocket : null;
			socketMap[peerId] = socket;
			oldSocket?.close();
			assignSocketId(store, peerId, true);
			if(!socket.isOpen)
			{
				// Closed before it was registered: take it out again.
				onClosed(socket);
				return;
			}

			if(!socket.helloSent)
			{
				socket.helloSent = true;
				socket.send(new wWmscMessage { type = wWmscMessage.MessageType.Hello, from = id });
			}
			if(peerId.type == wWmscSocketType.Server)
			{
				lock(sharedDataMap)
				{
					foreach(var data in sharedDataMap.TryGetValue(id.key, out var map) ? map : new Dictionary<string, byte[]>())
					{
						socket.send(new wWmscMessage { type = wWmscMessage.MessageType.SharedData, key = data.Key, data = data.Value });
					}
				}
			}
		}

		/// <summary>
		/// A peer server that goes away takes its shared data with it, so its maps empty out.
		/// </summary>
		void onClosed(wWmscSocket socket)
		{
			sockets.TryRemove(socket, out _);
			if(socket.id == null || !((ICollection<KeyValuePair<wWmscId, wWmscSocket>>)socketMap).Remove(new KeyValuePair<wWmscId, wWmscSocket>(socket.id, socket))) return;

			var store = getStore();
			assignSocketId(store, socket.id, false);
			if(socket.id.type == wWmscSocketType.Server)
			{
				lock(sharedDataMap)
				{
					sharedDataMap.Remove(socket.id.key);
				}
				var server = findServer(store, socket.id.key);
				if(server != null) applySharedData(server);
			}
		}

		/// <summary>
		/// Each second: connects to the peer servers it should reach and has not, closes connections
		/// silent for 10 s (or without a hello by then), and keeps the others alive.
		/// </summary>
		protected override bool run()
		{
			var now = wCommon.getTimerMsLong();
			foreach(var socket in sockets.Keys)
			{
				if(now - socket.lastReceivedTimeMs >= timeoutMs)
				{
					socket.close();
				}
				else if(socket.id != null)
				{
					socket.send(new wWmscMessage { type = wWmscMessage.MessageType.KeepAlive });
				}
			}

			foreach(var server in getStore()?.servers ?? new List<Server>())
			{
				if(server._id == null || string.CompareOrdinal(id.key, server._id) >= 0 || getSocket(wWmscId.fromServerId(server._id)) != null) continue;
				if(!IPAddress.TryParse(server.bindIp, out var address)) continue;
				if(connectingServerIds.TryAdd(server._id, true))
				{
					var serverId = server._id;
					Task.Run(() => connectThread(serverId, address));
				}
			}

			waitEvent(true, 1000);
			return true;
		}
	}
}
