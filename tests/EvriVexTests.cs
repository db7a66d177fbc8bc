using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EvriVex;
using ObvaZa;
using wLibrary;
using Xunit;

// EvriVex: the portable parts. Disk objects are only called directly and asserts compare
// plain values (xunit must never format a Disk under Mono).
public class EvriVexTests : IDisposable
{
	string directory = Path.Combine(Path.GetTempPath(), "EvriVexTests-" + Guid.NewGuid().ToString("N"));

	public EvriVexTests()
	{
		Directory.CreateDirectory(Path.Combine(directory, "from"));
		Directory.CreateDirectory(Path.Combine(directory, "to"));
	}

	public void Dispose()
	{
		App.wmscClient = null;
		try { Directory.Delete(directory, true); } catch { }
	}

	static bool waitFor(Func<bool> condition, int timeoutMs = 10000)
	{
		for(var i = 0; i < timeoutMs / 10 && !condition(); i++) Thread.Sleep(10);
		return condition();
	}

	Disk vhd(string name, int size, long ticks)
	{
		var bytes = new byte[size];
		new Random(size).NextBytes(bytes);
		File.WriteAllBytes(Path.Combine(directory, "from", name), bytes);
		return new Disk() { key = size, type = Disk.Type.File, filePath = name, fileInfoExists = true, fileInfoSize = size, fileInfoLastWriteTimeUtc = ticks };
	}

	bool sameFile(string name) => File.ReadAllBytes(Path.Combine(directory, "from", name)).SequenceEqual(File.ReadAllBytes(Path.Combine(directory, "to", name)));

	static wWmscMessage payload(byte[] data) => new wWmscMessage() { type = wWmscMessage.MessageType.Payload, data = data };

	static byte[] response(string name, long offset, byte[] data)
	{
		using(var packet = new wPacket(PacketCommon.signForApp, 1, (byte)PacketCommon.Id.VhdFileContentResponse))
		{
			packet.writeStringUShortLength(name);
			packet.writeLong(offset);
			packet.writeInt(data.Length);
			packet.writeBytes(data, 0, data.Length);
			return packet.getBytes();
		}
	}

	// The client before this one in the chain sends the VHDs over the link (through the
	// server on 127.0.0.1); they are written into the folder, dated and marked downloaded, in more
	// than one window, a restarted disk whole, and Dispose closes the link with that peer.
	[Fact]
	public void VhdFileDownloadThread_writes_the_files_a_peer_sends_over_the_link()
	{
		var store = new Store()
		{
			_id = "evrivex-" + Guid.NewGuid().ToString("N"),
			servers = new List<Server>() { new Server() { _id = "evrivex-server", bindIp = "127.0.0.1", type = "DISK" } },
			clients = new List<Client>() { new Client() { number = 1, mac = "02-00-00-00-0E-01" }, new Client() { number = 2, mac = "02-00-00-00-0E-02" } },
		};
		store.validate();
		var server = new wWmscServer("evrivex-server", () => store);
		server.start(new IPEndPoint(IPAddress.Loopback, 0), 0);
		server.setClientMacs(store.clients.Select(i => i.macBytes));
		var front = new wWmscClient(store.clients[0].macBytes);
		var me = new wWmscClient(store.clients[1].macBytes);
		front.receivedCallback = m => VhdFileDownloadThread.answer(m, name => Path.Combine(directory, "from", name), p => front.sendPayloadToClient(m.from, p, false));
		front.start(server.localIpEndPoint);
		me.start(server.localIpEndPoint);
		try
		{
			Assert.True(waitFor(() => store.clients.All(i => i.socketId != null) && me.getServerSocketId() != null && front.getServerSocketId() != null));
			var diskFiles = new[] { vhd("base.vhd", VhdFileDownloadThread.windowSize + 300000, 638000000000000000), vhd("child.vhd", 1000, 638000000000000010), vhd("empty.vhd", 0, 638000000000000020) };
			// child.vhd keeps the downloadedSize of an earlier run, but its local file is gone.
			diskFiles[1].downloadedSize = 500;
			var closed = new List<wWmscId>();
			App.wmscClient = me;
			var download = new VhdFileDownloadThread(Path.Combine(directory, "to"), diskFiles, closed.Add);
			var frontSocketId = store.clients[0].socketId;
			// VhdDiskCreateThread's loop: ask every 100 ms until all are downloaded.
			Assert.True(waitFor(() =>
			{
				download.sendRequestVhds(frontSocketId, p => me.sendPayloadToClient(frontSocketId, p, true));
				Thread.Sleep(100);
				return diskFiles.All(i => i.isDownloaded);
			}, 30000));
			download.Dispose();

			Assert.True(sameFile("base.vhd") && sameFile("child.vhd") && sameFile("empty.vhd"));
			Assert.Equal(new long[] { VhdFileDownloadThread.windowSize + 300000, 1000, 0 }, diskFiles.Select(i => i.downloadedSize));
			Assert.Equal(638000000000000010, File.GetLastWriteTimeUtc(Path.Combine(directory, "to", "child.vhd")).Ticks);
			Assert.Equal(new[] { frontSocketId }, closed);
		}
		finally
		{
			me.stop();
			front.stop();
			server.stop();
		}
	}

	// A chunk counts only where the file ends now: a repeated, skipped or oversize chunk is dropped.
	[Fact]
	public void Repeated_or_misplaced_chunks_are_dropped()
	{
		var disk = vhd("a.vhd", 10, 638000000000000000);
		using(var download = new VhdFileDownloadThread(Path.Combine(directory, "to"), new[] { disk }, null))
		{
			Assert.True(download.onReceivedPayload(payload(response("a.vhd", 0, new byte[] { 1, 2, 3, 4 }))));
			Assert.True(download.onReceivedPayload(payload(response("A.VHD", 0, new byte[] { 9, 9, 9, 9 }))));
			Assert.True(download.onReceivedPayload(payload(response("a.vhd", 6, new byte[] { 9, 9 }))));
			Assert.True(download.onReceivedPayload(payload(response("a.vhd", 4, new byte[7]))));
			Assert.True(disk.downloadedSize == 4 && !disk.isDownloaded);
			Assert.True(download.onReceivedPayload(payload(response("a.vhd", 4, new byte[] { 5, 6, 7, 8, 9, 10 }))));
			Assert.True(disk.isDownloaded);
		}
		Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, File.ReadAllBytes(Path.Combine(directory, "to", "a.vhd")));
		Assert.Equal(638000000000000000, File.GetLastWriteTimeUtc(Path.Combine(directory, "to", "a.vhd")).Ticks);
	}

	// A window that is still arriving is not asked for again, unless the source changes; without a
	// source nothing is asked for.
	[Fact]
	public void A_new_source_asks_again_and_a_pending_window_does_not()
	{
		var disk = vhd("b.vhd", 100, 638000000000000000);
		var sent = new List<byte[]>();
		using(var download = new VhdFileDownloadThread(Path.Combine(directory, "to"), new[] { disk }, null))
		{
			download.sendRequestVhds(null, sent.Add);
			Assert.Empty(sent);
			var a = new wWmscId(wWmscSocketType.Client, "020000000001");
			download.sendRequestVhds(a, sent.Add);
			download.sendRequestVhds(new wWmscId(wWmscSocketType.Client, "020000000001"), sent.Add);
			Assert.Single(sent);
			download.sendRequestVhds(wWmscId.fromServerId("server"), sent.Add);
			Assert.Equal(2, sent.Count);

			// The request names the file, where it ends now and the window; the answer sends it back.
			var answered = new List<byte[]>();
			Assert.True(VhdFileDownloadThread.answer(payload(sent[1]), name => Path.Combine(directory, "from", name), answered.Add));
			Assert.Single(answered);
			Assert.True(download.onReceivedPayload(payload(answered[0])) && disk.isDownloaded);
		}
	}

	// The peer answers only requests, and nothing for a file it does not have.
	[Fact]
	public void Answer_sends_nothing_for_a_missing_file_and_ignores_other_payloads()
	{
		var sent = new List<byte[]>();
		using(var download = new VhdFileDownloadThread(directory, new[] { new Disk() { filePath = "missing.vhd", fileInfoSize = 5 } }, null))
		{
			download.sendRequestVhds(wWmscId.fromServerId("server"), sent.Add);
		}
		var answered = new List<byte[]>();
		Assert.True(VhdFileDownloadThread.answer(payload(sent.Single()), name => Path.Combine(directory, "from", name), answered.Add));
		Assert.False(VhdFileDownloadThread.answer(payload(response("missing.vhd", 0, new byte[] { 1 })), name => name, answered.Add));
		Assert.False(VhdFileDownloadThread.answer(payload(new byte[] { 1, 2, 3 }), name => name, answered.Add));
		Assert.Empty(answered);
	}
}
