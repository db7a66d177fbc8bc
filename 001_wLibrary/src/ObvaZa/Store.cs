using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using wLibrary;

namespace ObvaZa
{
	/// <summary>
	/// The settings the management server sends for one store. The JSON holds its lists apart and
	/// links them only by keys; validate joins them and registers the store by _id, so the static
	/// lookups see every store held in memory (a newer store of the same id replaces the older).
	/// </summary>
	public class Store
	{
		// MARK: Static
		static Dictionary<string, Store> map = new Dictionary<string, Store>();

		public static Store getById(string storeId)
		{
			if (storeId == null)
				return null;
			lock (map)
				return map.TryGetValue(storeId, out Store store) ? store : null;
		}

		static List<Store> getListByManagerId(string managerId)
		{
			lock (map)
				return map.Values.Where(i => i._managerId != null && i._managerId == managerId).ToList();
		}

		public static int getCountByManagerId(string managerId) => getListByManagerId(managerId).Count;
		public static int getClientCountByManagerId(string managerId) => getListByManagerId(managerId).Sum(i => i.clients?.Count ?? 0);
		public static int getClientLicenseCountByManagerId(string managerId) => getListByManagerId(managerId).Sum(i => i.clientLicenseCount);
		public static int getServerCountByManagerId(string managerId) => getListByManagerId(managerId).Sum(i => i.servers?.Count ?? 0);

		// MARK: Value
		public string _id { get; set; }
		public string _managerId { get; set; }
		public long revision { get; set; }
		public int clientLicenseCount { get; set; }

		public List<Client> clients { get; set; }
		public List<Disk> disks { get; set; }
		public List<Server> servers { get; set; }
		/// <summary>
		/// Keyed by disk key: (free bytes, total bytes), as the disk server measures them.
		/// </summary>
		public Dictionary<long, Tuple<long, long>> diskSizeMap { get; set; }

		/// <summary>
		/// Null for none (the module is sent -1).
		/// </summary>
		public int? autoRestartTime { get; set; }
		public double clientSsdResetSize { get; set; }
		public int dhcpDiscoverResponseCount { get; set; }
		public bool isDhcpDisabled { get; set; }
		public bool isPxeInputDisabled { get; set; }
		/// <summary>
		/// 1: reboot a client linked at 100 Mbps or less.
		/// </summary>
		public int linkSpeedAutoReboot { get; set; }
		public int mtu { get; set; }
		public string permanentWritebackPath { get; set; }
		public string personalPath { get; set; }
		public bool useDiskSingleThread { get; set; }
		public bool useVideoReg { get; set; }
		public string writebackPath { get; set; }
		public double writebackResetSize { get; set; }
		public int writebackResetTimer { get; set; }

		/// <summary>
		/// The disk servers among servers.
		/// </summary>
		public List<Server> serversDisk => this.servers?.Where(i => string.Equals(i.type, "DISK", StringComparison.OrdinalIgnoreCase)).ToList();

		// MARK: Method
		/// <summary>
		/// Fills missing lists with empty ones, upper-cases the server ids as the server key is,
		/// gives every disk, client and disk setting this store, links the disks to their parents
		/// by parentKey and registers the store.
		/// </summary>
		public void validate()
		{
			this.clients ??= new List<Client>();
			this.disks ??= new List<Disk>();
			this.servers ??= new List<Server>();

			foreach (var server in this.servers)
				server._id = server._id?.ToUpperInvariant();

			foreach (var disk in this.disks)
				disk.store = this;
			wParentChildrenStatic.calc(this.disks, false);

			foreach (var client in this.clients)
			{
				client.store = this;
				client.diskSettings ??= new List<DiskSetting>();
				foreach (var diskSetting in client.diskSettings)
					diskSetting.store = this;
			}

			if (this._id != null)
				lock (map)
					map[this._id] = this;
		}

		/// <summary>
		/// ip as wCommon.ipAddressToIpUInt gives it.
		/// </summary>
		public Client getClientByAddressIp(uint ip) => this.clients?.Find(i => IPAddress.TryParse(i.addressIp ?? "", out IPAddress address) && wCommon.ipAddressToIpUInt(address) == ip);

		public Client getClientByNumber(int number) => this.clients?.Find(i => i.number == number);

		public Disk getDisk(long diskKey) => this.disks?.Find(i => i.key == diskKey);

		/// <summary>
		/// Null for no sizes of that disk.
		/// </summary>
		public Tuple<long, long> getDiskSize(long diskKey) => this.diskSizeMap != null && this.diskSizeMap.TryGetValue(diskKey, out var size) ? size : null;

		/// <summary>
		/// Numbers of the clients that use the disk.
		/// </summary>
		public ICollection<int> getDiskClientKeySet(long diskKey) => this.getDiskClients(diskKey).Select(i => i.number).ToHashSet();

		public ICollection<int> getDiskOnlineClientKeySet(long diskKey) => this.getDiskClients(diskKey).Where(i => i.live.isOnline).Select(i => i.number).ToHashSet();

		IEnumerable<Client> getDiskClients(long diskKey) => (this.clients ?? new List<Client>()).Where(i => i.diskSettings?.Exists(j => j.diskKey == diskKey) == true);

		/// <summary>
		/// writebackPath ending in a backslash, ready for a file name; null when none is set.
		/// </summary>
		public string getWritebackPath()
		{
			var path = this.writebackPath;
			if (string.IsNullOrEmpty(path))
				return null;
			return path.EndsWith("\\") ? path : path + "\\";
		}
	}
}
