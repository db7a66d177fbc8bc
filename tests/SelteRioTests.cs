using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SelteRio;
using wLibrary;
using Xunit;

// SelteRio's types that touch App (a WPF Application) cannot load under Mono; these are the
// portable pieces of the program, called directly.
public class SelteRioTests
{
	static string hex(string str) => string.Join(",", str.SelectMany(c => new[] { (c & 255).ToString("X2"), (c >> 8).ToString("X2") })) + ",00,00";

	// A driver INF written here parses into its manufacturer, models, install, AddReg and
	// service sections, and toRegistry1 writes the driver database and service keys for it. A
	// service section without ServiceType is reported and skipped, and an AddReg line that only
	// names a key writes no value.
	[Fact]
	public void InfParsesAndWritesRegistryText()
	{
		var directory = Path.Combine(Path.GetTempPath(), "SelteRioTests_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(directory);
		try
		{
			var infPath = Path.Combine(directory, "test.inf");
			File.WriteAllText(infPath, string.Join("\r\n",
				"; a test driver",
				"[Version]",
				"Signature=\"$WINDOWS NT$\"",
				"Class=Net",
				"ClassGuid={4d36e972-e325-11ce-bfc1-08002be10318}",
				"Provider=%Mfg%",
				"DriverVer=06/21/2006,10.1.1.8",
				"[Manufacturer]",
				"%Mfg%=Models,NTamd64",
				"[Models.NTamd64]",
				"%Dev.Desc%=Inst, PCI\\VEN_1234&DEV_5678, PCI\\VEN_1234",
				"[Inst]",
				"AddReg=Inst.Reg",
				"[Inst.Services]",
				"AddService=testsvc, 2, Svc.Inst",
				"AddService=othersvc, 2, Other.Inst",
				"[Other.Inst]",
				"ServiceBinary=%12%\\other.sys",
				"[Svc.Inst]",
				"DisplayName=%Svc.Desc%",
				"ServiceType=1",
				"StartType=3",
				"ErrorControl=1",
				"ServiceBinary=%12%\\test.sys",
				"[Inst.Reg]",
				"HKR,,Speed,0,\"100\" ; default speed",
				"HKR,Ndi,Service,0,\"testsvc\"",
				"HKR,,Count,0x10001,5",
				"HKR,Ndi\\Params",
				"[Strings]",
				"Mfg=\"Test Maker\"",
				"Dev.Desc=\"Test \"\"Device\"\" (a=b)\"",
				"Svc.Desc=\"Test Service\""));

			var inf = new wInf();
			var errors = inf.parse(infPath, "{4D36E972-E325-11CE-BFC1-08002BE10318}");
			Assert.Equal(new[] { "[Other.Inst] ServiceInstall section error. (ServiceType)" }, errors);
			Assert.Equal(new[] { 10, 1, 1, 8 }, inf.version.driverVerNumbers);

			var db = "HKEY_LOCAL_MACHINE\\SYSTEM\\DriverDatabase";
			var package = db + "\\DriverPackages\\test.inf_abc";
			var driver = package + "\\Configurations\\Inst\\Driver";
			var n = Environment.NewLine;
			var expected = string.Join(n,
				"Windows Registry Editor Version 5.00",
				"",
				$"[{db}\\DeviceIds\\PCI\\VEN_1234]",
				"\"test.inf\"=hex:01,FF,00,00",
				"",
				$"[{db}\\DeviceIds\\PCI\\VEN_1234&DEV_5678]",
				"\"test.inf\"=hex:01,FF,00,00",
				"",
				$"[-{db}\\DriverInfFiles\\test.inf]",
				$"[{db}\\DriverInfFiles\\test.inf]",
				"@=hex(7):" + hex("test.inf_abc") + ",00,00",
				"\"Active\"=\"test.inf_abc\"",
				"\"Configurations\"=hex(7):" + hex("Inst") + ",00,00",
				"",
				$"[-{package}]",
				$"[{package}]",
				"\"Version\"=hex:01,02",
				"\"Provider\"=\"Test Maker\"",
				"@=\"test.inf\"",
				"",
				$"[{package}\\Configurations\\Inst]",
				"\"ConfigFlags\"=dword:00000000",
				"\"ConfigScope\"=dword:00000007",
				"\"Service\"=\"testsvc\"",
				"",
				$"[{driver}]",
				"\"Count\"=dword:00000005",
				"\"Speed\"=\"100\"",
				"",
				$"[{driver}\\Ndi]",
				"\"Service\"=\"testsvc\"",
				"",
				$"[{package}\\Descriptors\\PCI\\VEN_1234]",
				"",
				$"[{package}\\Descriptors\\PCI\\VEN_1234&DEV_5678]",
				"\"Configuration\"=\"Inst\"",
				"\"Description\"=\"%dev.desc%\"",
				"\"Manufacturer\"=\"%mfg%\"",
				"",
				$"[{package}\\Strings]",
				"\"dev.desc\"=\"Test \\\"Device\\\" (a=b)\"",
				"\"mfg\"=\"Test Maker\"",
				"\"svc.desc\"=\"Test Service\"",
				"",
				"[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\testsvc]",
				"\"Type\"=dword:00000001",
				"\"Start\"=dword:00000000",
				"\"ErrorControl\"=dword:00000001",
				"\"Tag\"=dword:00000000",
				"\"ImagePath\"=hex(2):" + hex("\\SystemRoot\\System32\\Drivers\\test.sys"),
				"\"DisplayName\"=\"@test.inf,%Svc.Desc%;Test Service\"",
				"\"Owners\"=hex(7):" + hex("test.inf") + ",00,00",
				"\"BootFlags\"=dword:00000001",
				"");
			Assert.Equal(expected, inf.toRegistry1("abc", new byte[] { 1, 2 }, null, null));
		}
		finally
		{
			Directory.Delete(directory, true);
		}
	}

	// An INF file spreads one logical line over several with '\', repeats keys, and may split a
	// section in two; the parser joins them all.
	[Fact]
	public void IniParserJoinsContinuationsRepeatsAndSections()
	{
		var path = Path.GetTempFileName();
		try
		{
			File.WriteAllText(path, "[a]\nKey = one, \\\n  two ; note\nkey=\"x;y\"\n[A]\nother=3\n");
			var sections = wIniParser.parse(path, true);
			Assert.Single(sections);
			var section = sections["a"];
			Assert.Equal(new[] { "one, two", "x;y" }, section.keyValues["KEY"]);
			Assert.Equal("3", section.getFirst("Other"));
			Assert.Null(section.getFirst("missing"));
			Assert.Equal(3, section.lines.Count);
		}
		finally
		{
			File.Delete(path);
		}
	}

	// HttpServer serves a closed range of at most 64 KiB and answers 400 to an open one; anything
	// that is not one valid byte range is ignored (null) and the whole file is served.
	[Fact]
	public void HttpRangeParsesOneByteRange()
	{
		var range = HttpRange.parse("bytes=0-65535");
		Assert.True(range.begin == 0 && range.end == 65535 && range.length == 65536);

		range = HttpRange.parse("bytes=100-");
		Assert.True(range.begin == 100 && range.end == null);

		foreach (var header in new[] { null, "", "bytes=-500", "bytes=5-1", "items=0-1", "bytes=0-1,3-4", "bytes=a-b" })
			Assert.Null(HttpRange.parse(header));
	}

	// The parameters of /Core/GetHashes, /VhdFile and /Writeback come from the query string and a
	// posted form; the form's value wins, and percent escapes are UTF-8.
	[Fact]
	public async System.Threading.Tasks.Task HttpKeyValuesReadsQueryAndForm()
	{
		var tcpListener = new TcpListener(IPAddress.Loopback, 0);
		tcpListener.Start();
		var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
		tcpListener.Stop();

		using (var listener = new HttpListener())
		using (var webClient = new WebClient())
		{
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			var accept = listener.GetContextAsync();

			webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
			var post = webClient.UploadStringTaskAsync($"http://127.0.0.1:{port}/VhdFile?ver=63&key=query", "key=form&fileName=D%3A%5C%ED%95%9C.vhd");

			var context = await accept;
			var values = new HttpKeyValues(context);
			context.Response.Close();
			await post;

			Assert.Equal("63", values["ver"]);
			Assert.Equal("form", values["KEY"]);
			Assert.Equal("D:\\한.vhd", values["fileName"]);
			Assert.Equal(3, values.Count);
		}
	}

	static byte[] encode(string text, string password)
	{
		var compressed = new MemoryStream();
		using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			gzip.Write(bytes, 0, bytes.Length);
		}
		using (var aes = Aes.Create())
		using (var sha256 = SHA256.Create())
		{
			aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
			aes.GenerateIV();
			var plain = compressed.ToArray();
			return aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
		}
	}

	// GetInfo decodes the store the management server sends: AES under the shared password, then
	// GZip. A wrong password or a damaged body gives null, which keeps the current store.
	[Fact]
	public void EncDecDecodesTheManagementServerBody()
	{
		var body = encode("{\"_id\":\"store\",\"revision\":7}", "secret");
		var encDec = new EncDec();

		Assert.Equal("{\"_id\":\"store\",\"revision\":7}", Encoding.UTF8.GetString(encDec.decompressAndDecrypt(body, "secret")));
		Assert.Null(encDec.decompressAndDecrypt(body, "other"));
		Assert.Null(encDec.decompressAndDecrypt(body.Take(20).ToArray(), "secret"));
		Assert.Null(encDec.decompressAndDecrypt(new byte[16], "secret"));
	}
}
