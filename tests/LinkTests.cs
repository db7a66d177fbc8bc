using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using ObvaZa;
using wLibrary;
using Xunit;

// The link: two servers and clients on 127.0.0.1. Store objects are only called directly and
// asserts compare plain values (xunit must never format one of them under Mono).
public class LinkTests : IDisposable
{
	string idA = "link-a-" + Guid.NewGuid().ToString("N"), idB = "link-b-" + Guid.NewGuid().ToString("N");
	Store storeA, storeB;
	wWmscServer serverA, serverB;
	wWmscClient client1, client2;
	ConcurrentQueue<wWmscMessage> received1 = new ConcurrentQueue<wWmscMessage>();

	// A sorts before B, so A connects to B; both clients connect to A. The stores list the ids in
	// lower case, each server has its own upper-cased, as Setting.load gives the key.
	public LinkTests()
	{
		storeA = store();
		storeB = store();
		serverB = new wWmscServer(idB.ToUpperInvariant(), () => storeB);
		serverB.start(new IPEndPoint(IPAddress.Loopback, 0), 0);
		serverA = new wWmscServer(idA.ToUpperInvariant(), () => storeA);
		serverA.start(new IPEndPoint(IPAddress.Loopback, 0), serverB.localIpEndPoint.Port);
		serverA.setClientMacs(storeA.clients.Select(i => i.macBytes));
		client1 = new wWmscClient(storeA.clients[0].macBytes) { receivedCallback = received1.Enqueue };
		client1.start(serverA.localIpEndPoint);
		client2 = new wWmscClient(storeA.clients[1].macBytes);
		client2.start(serverA.localIpEndPoint);
		Assert.True(waitFor(() => peerB.socketId != null && storeA.clients.All(i => i.socketId != null) && client1.getServerSocketId() != null && client2.getServerSocketId() != null));
	}

	public void Dispose()
	{
		client1.stop();
		client2.stop();
		serverA.stop();
		serverB.stop();
	}

	Store store()
	{
		var store = new Store()
		{
			_id = "link-store-" + Guid.NewGuid().ToString("N"),
			servers = new List<Server>() { new Server() { _id = idA, bindIp = "127.0.0.1", type = "DISK" }, new Server() { _id = idB, bindIp = "127.0.0.1", type = "DISK" } },
			clients = new List<Client>() { new Client() { number = 1, mac = "02-00-00-00-00-01" }, new Client() { number = 2, mac = "02-00-00-00-00-02" } },
		};
		store.validate();
		return store;
	}

	Server peerB => storeA.servers[1];

	static bool waitFor(Func<bool> condition)
	{
		for(var i = 0; i < 500 && !condition(); i++) Thread.Sleep(10);
		return condition();
	}

	// DiskFiles.refresh's layout: int count, then a ushort-length name and the ticks per file.
	static byte[] diskFiles(string name, long ticks)
	{
		using(var stream = new wStream())
		{
			stream.writeInt(1);
			stream.writeStringUShortLength(name);
			stream.writeLong(ticks);
			return stream.getBytes();
		}
	}

	long diskFileTime(string name) => peerB.live.diskFileTimeMap?.TryGetValue(name, out var ticks) == true ? ticks : -1;

	// Shared data, the peer's address, a reboot request and a payload through the link.
	[Fact]
	public void Link_carries_shared_data_requests_and_payloads()
	{
		serverB.setSharedData("DiskFiles", diskFiles("win10.vhd", 638000000000000000));
		Assert.True(waitFor(() => diskFileTime("WIN10.VHD") == 638000000000000000));
		Assert.Equal(IPAddress.Loopback, serverA.getSocketRemoteIpEndPoint(peerB.socketId).Address);

		serverA.sendRebootRequest(new List<wWmscId>() { storeA.clients[0].socketId }, 2);
		Assert.True(waitFor(() => received1.Any(i => i.type == wWmscMessage.MessageType.RebootRequest && i.value == 2)));

		client2.sendPayloadToClient(storeA.clients[0].socketId, new byte[] { 1, 2, 3 }, true);
		Assert.True(waitFor(() => received1.Any(i => i.type == wWmscMessage.MessageType.Payload)));
		var payload = received1.First(i => i.type == wWmscMessage.MessageType.Payload);
		Assert.Equal(new byte[] { 1, 2, 3 }, payload.data);
		Assert.True(payload.flag);
		Assert.Equal(storeA.clients[1].socketId, payload.from);
	}

	[Fact]
	public void Null_shared_data_clears_the_peers_map()
	{
		serverB.setSharedData("DiskFiles", diskFiles("win10.vhd", 1));
		Assert.True(waitFor(() => diskFileTime("win10.vhd") == 1));
		serverB.setSharedData("DiskFiles", null);
		Assert.True(waitFor(() => peerB.live.diskFileTimeMap == null));
	}

	[Fact]
	public void Closed_connection_is_no_longer_found()
	{
		var id = storeA.clients[0].socketId;
		client1.stop();
		Assert.True(waitFor(() => serverA.getSocket(id) == null && storeA.clients[0].socketId == null));
	}

	[Fact]
	public void Client_whose_mac_is_dropped_is_disconnected()
	{
		var id = storeA.clients[1].socketId;
		serverA.setClientMacs(new[] { storeA.clients[0].macBytes });
		Assert.True(waitFor(() => serverA.getSocket(id) == null && client2.getServerSocketId() == null));
		Assert.True(serverA.getSocket(storeA.clients[0].socketId) != null);
	}

	// The hello of a client carries its adapter's link speed, which the server sets on the store's client.
	[Fact]
	public void Client_hello_gives_the_link_speed()
	{
		var adapter = NetworkInterface.GetAllNetworkInterfaces().First(i => i.GetPhysicalAddress().GetAddressBytes().Length == 6 && i.Speed > 0);
		storeA.clients[1].mac = adapter.GetPhysicalAddress().ToString();
		serverA.setClientMacs(storeA.clients.Select(i => i.macBytes));
		var client3 = new wWmscClient(storeA.clients[1].macBytes);
		client3.start(serverA.localIpEndPoint);
		Assert.True(waitFor(() => client3.id.Equals(storeA.clients[1].socketId) && storeA.clients[1].linkSpeed == adapter.Speed / 1000000 * 1000000));
		client3.stop();
	}
}
