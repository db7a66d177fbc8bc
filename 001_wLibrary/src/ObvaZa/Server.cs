using System.Collections.Generic;
using wLibrary;

namespace ObvaZa
{
	/// <summary>
	/// One server of a store, as the management server sends it. What the link learns about the
	/// server lives in Live, kept per _id, so it outlives a store reload.
	/// </summary>
	public class Server
	{
		public class Live
		{
			static Dictionary<string, Live> map = new Dictionary<string, Live>();

			/// <summary>
			/// The live state of a server id, made on first use.
			/// </summary>
			public static Live get(string serverId)
			{
				lock (map)
				{
					if (!map.TryGetValue(serverId ?? "", out Live live))
						map[serverId ?? ""] = live = new Live();
					return live;
				}
			}

			/// <summary>
			/// What the server published, null until it has: disk file and writeback file names
			/// with their last-write ticks, and per client number its sync-and-apply message and
			/// whether the client is online there.
			/// </summary>
			public Dictionary<string, long> diskFileTimeMap;
			public Dictionary<string, long> writebackFileTimeMap;
			public Dictionary<int, string> syncAndApplyMessageMap;
			public Dictionary<int, bool> clientOnlineMap;
			public wWmscId socketId;
		}

		public string _id { get; set; }
		public string bindIp { get; set; }
		public bool isDisabled { get; set; }
		public string name { get; set; }
		/// <summary>
		/// "DISK" for a disk server, the type this program asks the store for.
		/// </summary>
		public string type { get; set; }

		public Live live => Live.get(this._id);
		/// <summary>
		/// The link connection to this server, null while it is not connected.
		/// </summary>
		public wWmscId socketId { get => this.live.socketId; set => this.live.socketId = value; }

		public override string ToString() => this._id;
	}
}
