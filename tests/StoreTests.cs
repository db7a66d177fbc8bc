/*
 * Builds Store objects in memory, with their disks, clients and servers, and runs validate on each
 * before asserting on it. The checks cover the lookups by address, number and key, the disk names
 * and directories that validate fills in, and the sort order of disks and managers. Some state
 * outlives a single Store: Client.Live is found by store id and client number, Store.getById finds
 * a validated store by its _id, and a Manager's totals are summed over the stores held in memory
 * that carry its id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ObvaZa;
using wLibrary;
using Xunit;

// Disk, DiskSetting and Store carry WPF-typed members: under Mono they are only called directly,
// and asserts compare plain values (xunit must never format one of them).
public class StoreTests
{
	/// <summary>
	/// Leaving parentKey at 0 makes a disk with no parent.
	/// </summary>
	static Disk fileDisk(long key, string filePath, long parentKey = 0) => new Disk() { key = key, type = Disk.Type.File, filePath = filePath, parentKey = parentKey };

	/// <summary>
	/// The MAC comes from the number in hex, so number 5 gives 00-11-22-33-44-05; diskSettings
	/// holds one entry per key, in the order the keys are passed.
	/// </summary>
	static Client client(int number, string addressIp, params long[] diskKeys) => new Client()
	{
		number = number,
		addressIp = addressIp,
		mac = $"00-11-22-33-44-{number:X2}",
		diskSettings = diskKeys.Select(i => new DiskSetting() { diskKey = i }).ToList(),
	};

	// A store as GetInfo receives it answers the lookups the jobs make after validate.
	[Fact]
	public void ValidatedStoreAnswersLookups()
	{
		// Disk 3 names disk 1 as its parent. Client 1 uses disks 1 and 2, and client 2 uses disk
		// 3.
		var store = new Store()
		{
			_id = "store-l13",
			writebackPath = @"D:\Writeback",
			disks = new List<Disk>()
			{
				fileDisk(1, "D:/Vhd/win10.vhd"),
				new Disk() { key = 2, type = Disk.Type.Logical, logicalDrive = 'E' },
				fileDisk(3, "D:/Vhd/win10-child.vhd", 1),
			},
			clients = new List<Client>() { client(1, "192.168.0.11", 1, 2), client(2, "192.168.0.12", 3) },
			servers = new List<Server>() { new Server() { _id = "disk", type = "DISK" }, new Server() { _id = "patch", type = "PATCH" } },
		};
		// The lookups below are checked only after validate: settings carry their disk, and
		// getById finds this store.
		store.validate();

		// Clients are looked up by the uint form of their address; an address no client has gives
		// null.
		Assert.True(store.getClientByAddressIp(wCommon.ipAddressToIpUInt(IPAddress.Parse("192.168.0.12")))?.number == 2);
		Assert.True(store.getClientByAddressIp(wCommon.ipAddressToIpUInt(IPAddress.Parse("192.168.0.13"))) == null);
		Assert.True(store.getClientByNumber(1)?.addressIp == "192.168.0.11");
		Assert.True(store.getDisk(2)?.name == "E");
		Assert.True(store.getDisk(9) == null);
		// A trailing backslash is added to writebackPath.
		Assert.Equal(@"D:\Writeback\", store.getWritebackPath());
		Assert.Equal(new[] { "DISK" }, store.serversDisk.Select(i => i._id));

		var settings = store.getClientByNumber(1).diskSettings;
		// "D:/Vhd/win10.vhd" gives the name "win10" and the directory "\\?\D:/Vhd\", with the
		// prefix and the trailing backslash added. Logical drive E gives the name "E" and the
		// directory "\".
		Assert.Equal("win10", settings[0].diskName);
		Assert.Equal(@"\\?\D:/Vhd\", settings[0].disk.fileDirectory);
		Assert.Equal("E", settings[1].diskName);
		Assert.Equal(@"\", settings[1].disk.fileDirectory);
		Assert.True(store.getDisk(3).getParent() == store.getDisk(1));
		Assert.True(Store.getById("store-l13") == store);
	}

	[Fact]
	public void ClientLiveOutlivesStoreReloadUntilCleared()
	{
		var first = new Store() { _id = "store-live", clients = new List<Client>() { client(5, "10.0.0.5") } };
		first.validate();
		var live = first.clients[0].live;
		live.diskReadBytes = 100;
		live.firstOnlineTime = 7;
		live.hostName = "PC-005";

		// A new Store with the same _id and a client with the same number gets back the same Live
		// object, so its counters survive a reload.
		var second = new Store() { _id = "store-live", clients = new List<Client>() { client(5, "10.0.0.5") } };
		second.validate();
		Assert.True(second.clients[0].live == live);
		Assert.True(Client.Live.get("store-live", 5) == live);
		Assert.Equal(100, second.clients[0].live.diskReadBytes);
		// Another store id gives a fresh Live whose counters are zero.
		Assert.Equal(0, Client.Live.get("store-other", 5).diskReadBytes);

		// Only the statistics are cleared: the counters go to zero and firstOnlineTime to null,
		// while hostName stays.
		live.clearStatistics();
		Assert.Equal(0, live.diskReadBytes);
		Assert.Null(live.firstOnlineTime);
		Assert.Equal("PC-005", live.hostName);
	}

	[Fact]
	public void OnlineFollowsEitherFlagAndCountsPerDisk()
	{
		var store = new Store()
		{
			_id = "store-online",
			disks = new List<Disk>() { fileDisk(1, "a.vhd") },
			clients = new List<Client>() { client(1, "10.0.0.1", 1), client(2, "10.0.0.2", 1), client(3, "10.0.0.3") },
		};
		store.validate();
		var live = store.clients[0].live;
		Assert.False(live.isOnline);
		// The count reads as online clients over clients using the disk: clients 1 and 2 use disk
		// 1 and client 3 uses none, so it shows "0 / 2".
		Assert.Equal("0 / 2", store.disks[0].onlineCountStr);

		live.isOnlineFromModule = true;
		Assert.True(live.isOnline);
		Assert.Equal("1 / 2", store.disks[0].onlineCountStr);

		live.isOnlineFromModule = false;
		live.isOnlineFromWmsc = true;
		Assert.True(live.isOnline);
	}

	[Fact]
	public void DiskAndManagerCompareAndNameAsDocumented()
	{
		// 67 is the character 'C'. A physical disk is named by its drive number, and keyStr is the
		// key as eight hex digits.
		Assert.Equal("C", new Disk() { type = Disk.Type.Logical, logicalDrive = 67 }.name);
		Assert.Equal("2", new Disk() { type = Disk.Type.Physical, physicalDrive = 2 }.name);
		Assert.Equal("00001A2B", new Disk() { key = 0x1A2B }.keyStr);

		// Type first, then name, then key (every Personal disk is named "Personal").
		Assert.True(new Disk() { type = Disk.Type.Logical, logicalDrive = 'Z' }.CompareTo(fileDisk(1, "a.vhd")) < 0);
		// Both disks are Personal and named alike, so the key decides: 2 sorts after 1.
		Assert.True(new Disk() { type = Disk.Type.Personal, key = 2 }.CompareTo(new Disk() { type = Disk.Type.Personal, key = 1 }) > 0);
		// A parentKey of 0 means no parent, even for a disk with key 0.
		Assert.False(new Disk() { key = 1 }.isParent(new Disk() { key = 0 }));

		var a = new Manager() { _id = "m2", name = "Kim", type = ManagerType.Monitor };
		var b = new Manager() { _id = "m1", name = "Kim" };
		// Names are compared first, so "Kim" comes before "Lee" and an unset name before "Kim"; a
		// and b share a name, so their type or id decides.
		Assert.True(a.CompareTo(b) > 0);
		Assert.True(a.CompareTo(new Manager() { _id = "m0", name = "Lee" }) < 0);
		Assert.True(new Manager() { _id = "m3" }.CompareTo(b) < 0);
		// A Nic whose registry values are absent still goes into a set.
		Assert.Single(new HashSet<Nic>() { new Nic() { description = "a" }, new Nic() { description = "a" } });

		// The counts come from the stores held in memory, by manager id.
		new Store() { _id = "store-m1", _managerId = "m1", clientLicenseCount = 3, clients = new List<Client>() { client(1, null) } }.validate();
		new Store() { _id = "store-m2", _managerId = "m1", clientLicenseCount = 4, servers = new List<Server>() { new Server() { _id = "s" } } }.validate();
		// Both stores carry manager id m1. For b that gives 2 stores, 1 client, 3 + 4 = 7 licenses
		// and 1 server, while a (m2) matches no store.
		Assert.Equal(2, b.storeCount);
		Assert.Equal(1, b.clientCount);
		Assert.Equal(7, b.clientLicenseCount);
		Assert.Equal(1, b.serverCount);
		Assert.Equal(0, a.storeCount);
	}
}
