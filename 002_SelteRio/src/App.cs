using System;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using ObvaZa;
using wLibrary;

namespace SelteRio
{
	/// <summary>
	/// The program's start and the state its jobs share. "SelteRio.exe" opens the window that
	/// installs the service; "SelteRio.exe service", as the service manager runs it, runs
	/// AppService while this application's dispatcher runs, so AppService.OnStop can shut it down.
	/// </summary>
	public class App : Application
	{
		public static Setting setting = new Setting();
		public static SettingEtc settingEtc = new SettingEtc();
		public static string serviceName = "SelteRio";

		public static Store store;
		public static wWmscServer wmscServer;
		public static wCpuPerf3 cpuPerf3 = new wCpuPerf3();
		public static Memory memory;
		public static NetworkAdapter[] networkAdapters;
		public static wNetworkInterface networkInterface;

		public static EncDec encDecHttp = new EncDec();
		public static string encDecPasswordHttp => setting.managementServerPassword;
		public static string[] domainSet => setting.managementServerDomains;

		[STAThread]
		public static void Main(string[] args)
		{
			// Each load replaces the default object when its file reads; otherwise the defaults stay.
			setting.load();
			settingEtc.load();

			var app = new App();
			if (args.Length > 0 && args[0].Equals("service", StringComparison.OrdinalIgnoreCase))
			{
				// ServiceBase.Run returns when the service has stopped, or at once when the
				// service manager did not start this process; either way the application ends. A
				// foreground thread, so the process ends only after the stop has been reported.
				new Thread(() =>
				{
					ServiceBase.Run(new AppService());
					app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
				}) { Name = "ServiceBase" }.Start();
				app.Run();
			}
			else
			{
				app.Run(new MainWindow());
			}
		}

		/// <summary>
		/// The server of the store with this id (ids compare case-insensitively), or null.
		/// </summary>
		public static Server serverGet(string serverId)
		{
			if (serverId == null) return null;
			return store?.servers?.FirstOrDefault(i => string.Equals(i._id, serverId, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// One line per exception and inner exception: HResult, type and message. Null gives "".
		/// </summary>
		public static string exceptionToString(Exception exception)
		{
			var stringBuilder = new StringBuilder();
			for (var e = exception; e != null; e = e.InnerException)
				stringBuilder.AppendLine($"0x{e.HResult:X8} {e.GetType()}: {e.Message}");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// The text after the first begin marker up to the next end marker, or to the end of the
		/// text when end is null. Null when the text is null or a marker is not found.
		/// </summary>
		public static string subString(string str, string begin, string end)
		{
			if (str == null) return null;

			var beginIndex = str.IndexOf(begin, StringComparison.Ordinal);
			if (beginIndex < 0) return null;
			beginIndex += begin.Length;

			if (end == null) return str.Substring(beginIndex);

			var endIndex = str.IndexOf(end, beginIndex, StringComparison.Ordinal);
			return endIndex < 0 ? null : str.Substring(beginIndex, endIndex - beginIndex);
		}
	}
}
