using System.Collections.Concurrent;

namespace SelteRio
{
	/// <summary>
	/// What this server keeps about a client number apart from the store: the hardware
	/// configuration saved in SelteRioEtc.json and the power-saving state the native module
	/// reports. A record is made on first use and kept while the program runs.
	/// </summary>
	public class DbClient
	{
		private static ConcurrentDictionary<int, DbClient> map = new ConcurrentDictionary<int, DbClient>();

		public int number;
		public volatile bool isPowerSaving;

		public string hardwareConfig => App.settingEtc?.getClientHardwareConfig(number);

		public static DbClient get(int number)
		{
			return map.GetOrAdd(number, i => new DbClient { number = i });
		}
	}
}
