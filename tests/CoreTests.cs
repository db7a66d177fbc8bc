/*
 * xUnit tests that pin the contracts of shared helpers: JSON files and strings, the day log file,
 * packet framing, named timeouts, the interval cache, the speed meter and text clean-up. Files go
 * under one temporary folder named with a fresh GUID, made once when the class is first used and
 * shared by every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ObvaZa;
using wLibrary;
using Xunit;

public class CoreTests
{
	static readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wLibraryTests-" + Guid.NewGuid().ToString("N"))).FullName;

	public class Data
	{
		public string name;
		public int[] numbers;
		public Dictionary<string, long> map;
	}

	[Fact]
	public void jsonRoundTripThroughFile()
	{
		var file = Path.Combine(dir, "data.json");
		// Non-ASCII text checks UTF-8, and 1L << 40 = 1099511627776 is past int range, so the
		// value must survive as a long.
		var data = new Data { name = "디스크 é", numbers = new[] { 1, 2 }, map = new Dictionary<string, long> { ["a"] = 1L << 40 } };
		Assert.True(wJson.serializeJsonToFile(data, true, file));
		Assert.Contains("\"a\": 1099511627776", File.ReadAllText(file)); // simple dictionary format

		Assert.True(wJson.deserializeJsonFromFile(out Data read, file));
		Assert.Equal(data.name, read.name);
		Assert.Equal(data.numbers, read.numbers);
		Assert.Equal(1L << 40, read.map["a"]);
		var untyped = (Dictionary<string, object>)wJson.deserializeJsonFromFile(file);
		Assert.Equal(data.name, untyped["name"]);
	}

	[Fact]
	public void malformedJsonReturnsFalse()
	{
		// The out overloads fail with false and a null value; the untyped ones give null for bad
		// text but false for a missing file.
		Assert.False(wJson.deserializeJsonFromString(out Data data, "{\"name\": "));
		Assert.Null(data);
		Assert.False(wJson.deserializeJsonFromFile(out data, Path.Combine(dir, "missing.json")));
		Assert.False(wJson.deserializeJsonFromBytes(out data, null));
		Assert.Null(wJson.deserializeJsonFromString("{]"));
		Assert.Equal(false, wJson.deserializeJsonFromFile(Path.Combine(dir, "missing.json")));
	}

	[Fact]
	public void loggerWritesToDayFile()
	{
		var logPath = Path.Combine(dir, "logs");
		wLogger.initialize("test", logPath);
		wLogger.log("first line");
		wLogger.log(new InvalidOperationException("boom"), "context");
		wLogger.deinitialize();

		// The logger appends "\" to the path, a plain file name character on Linux.
		var bytes = File.ReadAllBytes($"{logPath}\\test {DateTime.Now:yyyy-MM-dd}.log");
		// The file opens with the UTF-8 byte order mark, each entry starts with the time to the
		// millisecond, and an exception logs its context line, then HResult, type and message.
		Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
		var lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
		Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} \d{4}\.\d{3}\.\d{3} first line$", lines[0]);
		Assert.EndsWith(" context", lines[1]);
		Assert.Equal("0x80131509 System.InvalidOperationException: boom", lines[2]);
	}

	[Fact]
	public void packetRoundTrip()
	{
		var packet = new wPacket(PacketCommon.signForApp, 3, (byte)PacketCommon.Id.StatusRequest);
		packet.writeStringByteLength("héllo");
		packet.writeLong(-5);
		packet.writeStringsByteLength(new[] { "a", null });
		var bytes = packet.getBytes();
		// Three sign bytes, version and id, then a four-byte big-endian length of the whole
		// packet, header included; here it fits in the last byte.
		Assert.Equal(new byte[] { (byte)'N', (byte)'R', (byte)'A', 3, (byte)PacketCommon.Id.StatusRequest, 0, 0, 0, (byte)bytes.Length }, bytes.Take(9));

		var stream = new MemoryStream();
		stream.Write(bytes, 0, bytes.Length);
		// createFromStream must take exactly one packet, ending the stream position at its end,
		// and give null for the cut second copy.
		stream.Write(bytes, 0, bytes.Length - 1); // second packet still incomplete
		stream.Position = 0;
		var read = wPacket.createFromStream(PacketCommon.signForApp, stream);
		Assert.Equal(PacketCommon.signForApp, read.sign);
		Assert.True(read.version == 3 && read.id == (byte)PacketCommon.Id.StatusRequest && read.length == bytes.Length);
		Assert.Equal("héllo", read.readStringByteLength());
		Assert.Equal(-5, read.readLong());
		Assert.Equal(new[] { "a", "" }, read.readStringsByteLength());
		Assert.Equal(0, read.availableLength);
		Assert.Equal(bytes.Length, stream.Position);
		Assert.Null(wPacket.createFromStream(PacketCommon.signForApp, stream));
	}

	[Fact]
	public void packetWithOtherSignIsRefused()
	{
		var bytes = new wPacket(PacketCommon.signForWmsc, 1, 1).getBytes();
		Assert.Throws<Exception>(() => wPacket.createFromBytes(PacketCommon.signForApp, bytes));
		// Byte 5 is the top byte of the length, so 0x80 makes it negative.
		bytes[5] = 0x80; // negative length
		Assert.Throws<Exception>(() => wPacket.createFromBytes(PacketCommon.signForWmsc, bytes));
	}

	[Fact]
	public void timeoutWindow()
	{
		var key = Guid.NewGuid().ToString();
		// The first check of a new key is due and starts its window; within 60000 ms it is not,
		// resetTimeout makes the next check due, and 0 ms is always due.
		Assert.True(Common.isTimedout(key, 60000));
		Assert.False(Common.isTimedout(key, 60000));
		Common.resetTimeout(key);
		Assert.True(Common.isTimedout(key, 60000));
		Assert.True(Common.isTimedout(key, 0));

		// setTimeout starts the window without a due check, so the key stays false until 50 ms
		// pass.
		Common.setTimeout(key + "2");
		Assert.False(Common.isTimedout(key + "2", 50));
		Thread.Sleep(80);
		Assert.True(Common.isTimedout(key + "2", 50));
	}

	[Fact]
	public void intervalDataCacheRefreshRule()
	{
		var cache = new wIntervalDataCache<int>();
		Assert.Equal(1, cache.get(50, i => i + 1));
		Assert.Equal(1, cache.get(50, i => i + 1)); // within the interval: cached
		Thread.Sleep(80);
		// A throwing getter keeps 1 and also restarts the interval, so the next call does not
		// retry.
		Assert.Equal(1, cache.get(50, i => throw new IOException())); // failing getter keeps the value
		Assert.Equal(1, cache.get(50, i => i + 1));
		Thread.Sleep(80);
		Assert.Equal(2, cache.get(50, i => i + 1));
	}

	[Fact]
	public void speedOverWindow()
	{
		var speed = new wSpeed(1, 100);
		Assert.Equal(long.MaxValue, speed.getRemain());
		speed.update(2048);
		Assert.Equal(0, speed.getSpeed()); // the open slot is not counted
		Thread.Sleep(150);
		speed.update(100);
		Assert.Equal(2048, speed.getSpeed());
		Assert.Equal("2 KB/s", speed.ToString());
		speed.setLimit(5000);
		// 2048 * 9 / 10 is 1843 in integer math, so 5000 - 1843 - 100 = 3057.
		Assert.Equal(5000 - 2048 * 9 / 10 - 100, speed.getRemain());
		Thread.Sleep(1050);
		speed.update(0);
		Assert.True(speed.getSpeed() <= 100); // the 2048 slot has left the one-second window
		speed.reset();
		Assert.Equal(0, speed.getSpeed());
	}

	[Fact]
	public void textHelpers()
	{
		Assert.Equal(65601u, Common.getHashCode(new byte[] { 1, 2 }));
		Assert.Equal(0u, Common.getHashCode(new byte[0]));
		Assert.Equal("5600X 6-Core", Common.removeCpuStr("AMD Ryzen 5 5600X 6-Core Processor"));
		Assert.Null(Common.removeCpuStr(null));
		Assert.Equal("Intel Core i5", Common.removeParenthesis("Intel(R) Core(TM) i5"));
		Assert.Equal("a (b", Common.removeParenthesis("a (b"));
		Assert.Equal("UHD 630", Common.removeGpuStr("Intel(R) UHD Graphics 630"));
		Assert.Equal("Intel I219-V", Common.removeNicStr("Intel(R) Ethernet Connection (2) I219-V"));
		Assert.Equal("a b", Common.removeDoubleSpaces("  a   b "));
	}
}
