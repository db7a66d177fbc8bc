/*
 * Exercises wLibrary's networking parts against loopback endpoints: a UDP broadcaster subclass
 * that collects datagrams, the Wake-on-LAN sender, the folder-serving HTTP share and its find
 * lookup, the HTTP client's file download, multi-domain form post and failure reporting, and the
 * folder hasher. Helpers pick a free TCP port, make a temp folder, and start a throwaway
 * HttpListener whose handler each test supplies. Each test starts its server or broadcaster,
 * drives it from a plain .NET client, and stops it in finally so that later tests can bind again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using wLibrary;
using Xunit;

// Sockets, HTTP share, HTTP client and folder hashes; everything talks to 127.0.0.1 only.
public class NetTests {
	/// <summary>
	/// Binds port 0 so the OS assigns a port, reads that number and releases the listener, leaving
	/// the caller to bind the number itself.
	/// </summary>
	static int freePort() {
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	static string tempDir() {
		var dir = Path.Combine(Path.GetTempPath(), "NetTests_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>
	/// Keeps a copy of each received payload so a test can wait for it with TryTake and a timeout.
	/// </summary>
	class Broadcaster : wSocketBroadcaster {
		public BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();

		protected override void onReceivedFrom(BroadcastSocket broadcastSocket, wSocket.UdpContext udpContext) {
			// Receives that ended in an error are skipped, and only bufferLength bytes from
			// bufferOffset belong to the datagram.
			if (udpContext.exception == null) {
				this.received.Add(udpContext.buffer.Skip(udpContext.bufferOffset).Take(udpContext.bufferLength).ToArray());
			}
		}
	}

	static Broadcaster startLoopbackBroadcaster() {
		var broadcaster = new Broadcaster();
		// The helper then waits for runCount to become nonzero, so callers always get a
		// broadcaster that is already running.
		broadcaster.start(new IPEndPoint(IPAddress.Loopback, 0));
		while (broadcaster.runCount == 0) Thread.Sleep(1);
		return broadcaster;
	}

	// A datagram goes out through the socket on 127.0.0.1 and one comes back in.
	[Fact]
	public void broadcaster_sends_and_receives_on_loopback() {
		var broadcaster = startLoopbackBroadcaster();
		using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
			peer.Client.ReceiveTimeout = 5000;
			try {
				broadcaster.sendTo(null, (IPEndPoint)peer.Client.LocalEndPoint, Encoding.ASCII.GetBytes("hello"));
				IPEndPoint from = null;
				Assert.Equal("hello", Encoding.ASCII.GetString(peer.Receive(ref from)));

				IPEndPoint socketEndPoint = null;
				broadcaster.forEachSocket(i => socketEndPoint = i.localIpEndPoint);
				// The datagram's source is the broadcaster's own socket endpoint, which then
				// serves as the target for the peer's reply.
				Assert.Equal(from, socketEndPoint);

				peer.Send(new byte[] { 1, 2, 3 }, 3, socketEndPoint);
				Assert.True(broadcaster.received.TryTake(out var bytes, 5000));
				Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
			} finally {
				broadcaster.stop();
			}
		}

		// stop closes every socket and waits for their onClosed.
		broadcaster.forEachSocket(i => Assert.Fail("socket left after stop"));
	}

	// The Wake-on-LAN magic packet, sent to a test socket instead of the broadcast address.
	[Fact]
	public void sendWakeOnLan_builds_the_magic_packet() {
		var broadcaster = startLoopbackBroadcaster();
		using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
			peer.Client.ReceiveTimeout = 5000;
			broadcaster.wakeOnLanIpEndPoint = (IPEndPoint)peer.Client.LocalEndPoint;
			var mac = new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 };
			try {
				// The 5-byte address is refused with false and nothing is sent; otherwise the
				// first datagram received below would not be the 102-byte packet.
				Assert.False(broadcaster.sendWakeOnLan(new byte[5]));
				Assert.True(broadcaster.sendWakeOnLan(mac));

				IPEndPoint from = null;
				var packet = peer.Receive(ref from);
				// 102 = six bytes of 0xFF followed by the 6-byte MAC repeated 16 times.
				Assert.Equal(102, packet.Length);
				Assert.True(packet.Take(6).All(i => i == 0xff));
				for (int i = 0; i < 16; i++) Assert.Equal(mac, packet.Skip(6 + i * 6).Take(6).ToArray());
			} finally {
				broadcaster.stop();
			}
		}

		// After stop, sending fails with false even for a well-formed address.
		Assert.False(broadcaster.sendWakeOnLan(new byte[6]));
	}

	// Files of a folder over HTTP, 404 for missing ones and ones outside, and find on 127.0.0.1.
	[Fact]
	public void httpShare_serves_files_and_answers_find() {
		var dir = tempDir();
		var content = Encoding.ASCII.GetBytes("shared file content");
		File.WriteAllBytes(Path.Combine(dir, "a.bin"), content);
		File.WriteAllBytes(Path.Combine(dir, "c.bin"), content);
		// A file beside the shared folder, whose name begins with the folder's name, checks that a
		// path escaping dir cannot reach it.
		File.WriteAllText(dir + "2.txt", "sibling");
		var port = freePort();
		var share = new wHttpShare();
		share.start(port, "/", dir);
		try {
			var url = $"http://127.0.0.1:{port}/";
			Assert.Equal(content, new WebClient().DownloadData(url + "a.bin"));

			var head = (HttpWebRequest)WebRequest.Create(url + "a.bin");
			head.Method = "HEAD";
			using (var response = (HttpWebResponse)head.GetResponse()) {
				Assert.Equal(content.Length, response.ContentLength);
				Assert.Equal("bytes", response.Headers["Accept-Ranges"]);
			}

			// %2F is an encoded slash, so the second name leads to the sibling file; both it and
			// the absent file must answer 404.
			foreach (var missing in new[] { "missing.bin", $"..%2F{Path.GetFileName(dir)}2.txt" }) {
				var e = Assert.Throws<WebException>(() => new WebClient().DownloadData(url + missing));
				Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
			}

			var saved = wHttpShare.findIpAddress;
			// findIpAddress is static, so it is pointed at loopback only for this call and
			// restored in finally for later tests.
			wHttpShare.findIpAddress = IPAddress.Loopback;
			var hash = SHA1.Create().ComputeHash(content);
			var wanted = new[] {
				new wHttpShare.FileInfo { name = "a.bin", hash = hash, size = content.Length },
				new wHttpShare.FileInfo { name = "b.bin", hash = hash, size = content.Length },
				new wHttpShare.FileInfo { name = "c.bin" }, // no hash or size: any copy matches
			};
			try {
				wHttpShare.find(port, wanted);
			} finally {
				wHttpShare.findIpAddress = saved;
			}
			Assert.Contains(wanted[0].peerIpEndPointSet, i => i.Address.Equals(IPAddress.Loopback) && i.Port == port);
			// b.bin is not in the shared folder, so no peer is recorded for it.
			Assert.Empty(wanted[1].peerIpEndPointSet);
			Assert.Single(wanted[2].peerIpEndPointSet);
			// find filled in c.bin's hash and size from the copy it found.
			Assert.Equal(hash, wanted[2].hash);
			Assert.Equal(content.Length, wanted[2].size);
		} finally {
			share.stop();
			Directory.Delete(dir, true);
			File.Delete(dir + "2.txt");
		}
	}

	/// <summary>
	/// Requests are handled one at a time on a single background task; Stop makes GetContext throw,
	/// which ends the loop.
	/// </summary>
	static HttpListener serve(out string prefix, Action<HttpListenerContext> handler) {
		prefix = $"http://127.0.0.1:{freePort()}/";
		var listener = new HttpListener();
		listener.Prefixes.Add(prefix);
		listener.Start();
		Task.Run(() => {
			while (listener.IsListening) {
				HttpListenerContext context;
				try { context = listener.GetContext(); } catch { return; }
				handler(context);
			}
		});
		return listener;
	}

	// A download to a file with progress and headers, then a 404 that leaves no file.
	[Fact]
	public async Task httpClient_downloads_with_progress_and_headers() {
		// The bytes 0 to 255 repeat over 300,000 bytes, so any chunk written out of place would
		// change the content.
		var content = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
		var listener = serve(out var prefix, context => {
			if (context.Request.Url.AbsolutePath == "/file") {
				context.Response.AddHeader("FileSize", content.Length.ToString());
				context.Response.ContentLength64 = content.Length;
				context.Response.OutputStream.Write(content, 0, content.Length);
			} else {
				context.Response.StatusCode = 404;
			}
			context.Response.Close();
		});
		var dir = tempDir();
		try {
			long lastDownloaded = -1;
			long? lastTotal = null;
			// An interval of 0 lets every progress step reach the callback, so the last call
			// reports the full size; returning true lets the download go on.
			var context = new wHttpClientContext {
				downloadFileName = Path.Combine(dir, "file.tmp"),
				progressCallbackInterval = 0,
				progressCallback = (_, downloaded, total) => { lastDownloaded = downloaded; lastTotal = total; return true; },
			};

			await wHttpClient.request(prefix + "file", context);
			Assert.Equal(HttpStatusCode.OK, context.responseStatusCode);
			Assert.Null(context.responseException);
			Assert.Equal(content, File.ReadAllBytes(context.downloadFileName));
			Assert.Equal(content.Length, lastDownloaded);
			Assert.Equal(content.Length, lastTotal);
			// Header names match regardless of case: the server sends FileSize and the test looks
			// up filesize.
			Assert.Equal(content.Length.ToString(), context.tryGetFirstResponseHeader("filesize"));
			Assert.Null(context.tryGetFirstResponseHeader("LastWriteTimeUtc"));

			File.Delete(context.downloadFileName);
			// The same context is reused; the 404 must not create the file and must drop the
			// headers of the earlier response.
			await wHttpClient.request(prefix + "missing", context);
			Assert.Equal(HttpStatusCode.NotFound, context.responseStatusCode);
			Assert.False(File.Exists(context.downloadFileName));
			Assert.Null(context.tryGetFirstResponseHeader("FileSize"));
		} finally {
			listener.Stop();
			Directory.Delete(dir, true);
		}
	}

	// The domain-set form skips a domain that does not answer and posts the form to the next;
	// a progress callback that says false stops the download with an exception and status 0.
	[Fact]
	public async Task httpClient_domainSet_form_post_and_failures() {
		string body = null, userAgent = null;
		var listener = serve(out var prefix, context => {
			body = new StreamReader(context.Request.InputStream).ReadToEnd();
			userAgent = context.Request.UserAgent;
			// The answer echoes the path and query behind a non-ASCII prefix, which checks the
			// UTF-8 decoding of responseContentStringUTF8.
			var bytes = Encoding.UTF8.GetBytes("답 " + context.Request.Url.PathAndQuery);
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		});
		try {
			var domain = new Uri(prefix).Authority;
			var context = new wHttpClientContext { requestContent = "a=1&b=2", requestTimeout = 5000, requestUserAgent = "test-agent" };
			// The first domain is a free port with no listener, so the request fails there and
			// moves on to the next; path and query are joined with a question mark, and
			// requestContent is posted as the body.
			await wHttpClient.request("http", new[] { $"127.0.0.1:{freePort()}", domain }, "/Server/StoreGet", "x=1", context);
			Assert.Equal(HttpStatusCode.OK, context.responseStatusCode);
			Assert.Equal("답 /Server/StoreGet?x=1", context.responseContentStringUTF8);
			Assert.Equal("a=1&b=2", body);
			Assert.Equal("test-agent", userAgent);

			// A progress callback that returns false cancels the download: the status stays 0 and
			// the exception is an OperationCanceledException.
			context = new wHttpClientContext { downloadFileName = Path.GetTempFileName(), progressCallback = (_, d, t) => false };
			await wHttpClient.request(prefix + "x", context);
			Assert.Equal((HttpStatusCode)0, context.responseStatusCode);
			Assert.IsType<OperationCanceledException>(context.responseException);
			File.Delete(context.downloadFileName);

			context = new wHttpClientContext();
			// Nothing listens on the free port, so the failed connection is reported through
			// status 0 and responseException rather than thrown.
			await wHttpClient.request($"http://127.0.0.1:{freePort()}/", context);
			Assert.Equal((HttpStatusCode)0, context.responseStatusCode);
			Assert.NotNull(context.responseException);
		} finally {
			listener.Stop();
		}
	}

	// A registered folder's files with sizes and SHA-1 hashes; a changed file is hashed again.
	[Fact]
	public void hasher_lists_files_with_hashes() {
		var dir = tempDir();
		try {
			Directory.CreateDirectory(Path.Combine(dir, "sub"));
			File.WriteAllText(Path.Combine(dir, "b.txt"), "bb");
			File.WriteAllText(Path.Combine(dir, "sub", "a.txt"), "a");
			File.WriteAllText(Path.Combine(dir, "Updater.exe"), "u");
			// Registers the folder under a key; the third argument names a file that get with true
			// as its first argument leaves out.
			wHasher.add("NetTests", dir, "Updater.exe");

			Assert.Null(wHasher.get("unknown key"));
			var list = wHasher.get("NetTests").get(false, false);
			// Names are relative with forward slashes, and Updater.exe precedes b.txt, as an
			// ordinal ordering would put upper case first.
			Assert.Equal(new[] { "Updater.exe", "b.txt", "sub/a.txt" }, list.Select(i => i.name));
			Assert.Equal(2, list[1].size);
			Assert.Equal("9A900F538965A426994E1E90600920AFF0B4E8D2", list[1].hash); // SHA-1 of "bb"

			Assert.Equal(new[] { "b.txt", "sub/a.txt" }, wHasher.get("NetTests").get(true, false).Select(i => i.name));

			File.WriteAllText(Path.Combine(dir, "b.txt"), "ccc");
			// After the file changes, get hashes it again instead of returning the earlier hash.
			Assert.Equal("F36B4825E5DB2CF7DD2D2593B3F5C24C0311D8B2", wHasher.get("NetTests").get(false, false)[1].hash); // SHA-1 of "ccc"
			wHasher.add("NetTests absent", Path.Combine(dir, "absent"));
			// Adding a folder that does not exist succeeds; the error only appears when get reads
			// it.
			Assert.Throws<DirectoryNotFoundException>(() => wHasher.get("NetTests absent").get(false, false));
		} finally {
			Directory.Delete(dir, true);
		}
	}
}
