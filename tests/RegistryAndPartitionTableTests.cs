using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using wLibrary;
using Xunit;

public class RegistryAndPartitionTableTests
{
	[Fact]
	public void registryKeyAndSubkeysAsRegText()
	{
		var path = @"Software\wLibraryTests_" + Guid.NewGuid().ToString("N");
		try
		{
			using (var key = Registry.CurrentUser.CreateSubKey(path))
			{
				key.SetValue("", "default");
				key.SetValue("Path", "C:\\a \"b\"");
				key.SetValue("Count", -2, RegistryValueKind.DWord);
				key.SetValue("Big", 0x0102030405060708L, RegistryValueKind.QWord);
				key.SetValue("Bin", new byte[] { 0x00, 0xAB, 0x10 }, RegistryValueKind.Binary);
				key.SetValue("Multi", new[] { "a", "b" }, RegistryValueKind.MultiString);
				key.SetValue("Expand", "%X%", RegistryValueKind.ExpandString);
				using (var sub = key.CreateSubKey("Sub")) { sub.SetValue("Id", 1, RegistryValueKind.DWord); }
			}
			// The .reg line expected for each value; values come in the order the registry lists them.
			var lines = new System.Collections.Generic.Dictionary<string, string>
			{
				[""] = "@=\"default\"\r\n",
				["Path"] = "\"Path\"=\"C:\\\\a \\\"b\\\"\"\r\n",
				["Count"] = "\"Count\"=dword:fffffffe\r\n",
				["Big"] = "\"Big\"=hex(b):08,07,06,05,04,03,02,01\r\n",
				["Bin"] = "\"Bin\"=hex:00,ab,10\r\n",
				["Multi"] = "\"Multi\"=hex(7):61,00,00,00,62,00,00,00,00,00\r\n",
				["Expand"] = "\"Expand\"=hex(2):25,00,58,00,25,00,00,00\r\n",
			};
			var sb = new StringBuilder();
			string expected;
			using (var key = Registry.CurrentUser.OpenSubKey(path))
			{
				wRegistry.toString(key, sb);
				// Mono keeps key names in lower case, so the names come from the keys.
				using (var sub = key.OpenSubKey("Sub"))
				{
					expected = "[" + key.Name + "]\r\n" + string.Concat(key.GetValueNames().Select(i => lines[i])) + "\r\n" +
						"[" + sub.Name + "]\r\n" + "\"Id\"=dword:00000001\r\n" + "\r\n";
				}
			}
			Assert.Equal(expected, sb.ToString());
		}
		finally
		{
			Registry.CurrentUser.DeleteSubKeyTree(path, false);
		}
	}

	[Fact]
	public void gptTableIsReadFromBlocks()
	{
		// wGpt lays out the protective MBR; the header goes in block 1 and the entries from block 2.
		const uint blockSize = 4096;
		var blocks = wGpt.createBlocks(1000, blockSize, 1);
		Array.Clear(blocks.data, (int)blockSize * 2, 128); // drop the entry createBlocks writes
		var header = new wGptHeader(blocks.data, (int)blockSize) { signature = Encoding.ASCII.GetBytes("EFI PART"), partitionEntryLBA = 2, numberOfPartitionEntries = 128, sizeOfPartitionEntry = 128 };
		var entry = new wGptPartitionEntry(blocks.data, (int)blockSize * 2 + 128 * 3)
		{
			partitionTypeGUID = wGpt.PARTITION_TYPE_BASIC_DATA_PARTITION,
			uniquePartitionGUID = Guid.NewGuid().ToByteArray(),
			startingLBA = 6,
			endingLBA = 105,
			partitionName = Encoding.Unicode.GetBytes("Data"),
		};

		var diskPartition = new wDiskPartition();
		Assert.Null(diskPartition.parse(new MemoryStream(blocks.data), blockSize));

		Assert.Equal(wDiskPartition.Type.GPT, diskPartition.partitionType);
		// Entries with an all-zero type are unused and left out.
		var parsed = Assert.Single(diskPartition.partitionTableEntries);
		Assert.Null(parsed.mbrPartitionTableEntry);
		Assert.Equal(100UL, parsed.logicalBlockCount);
		Assert.Equal("Data", parsed.gptPartitionTableEntry.partitionNameStr);
		Assert.Equal(wGpt.PARTITION_TYPE_BASIC_DATA_PARTITION, parsed.gptPartitionTableEntry.partitionTypeGUID);
	}

	[Fact]
	public void mbrTableIsReadFromBlock0()
	{
		var data = new byte[512 * 8];
		void entry(int offset, byte type, uint firstLBA, uint count)
		{
			data[offset + 4] = type;
			BitConverter.GetBytes(firstLBA).CopyTo(data, offset + 8); BitConverter.GetBytes(count).CopyTo(data, offset + 12);
			data[offset / 512 * 512 + 510] = 0x55; data[offset / 512 * 512 + 511] = 0xAA;
		}
		// Entry 1: bootable NTFS (0x07) from block 2048, 4096 blocks; entry 2 unused; entry 3: 0x0C;
		// entry 4: the extended partition (0x0F) from block 4, whose records in blocks 4 and 6 each
		// hold a logical NTFS one block after the record.
		data[446] = 0x80;
		entry(446, 0x07, 2048, 4096);
		entry(478, 0x0C, 8192, 10);
		entry(494, 0x0F, 4, 4);
		entry(512 * 4 + 446, 0x07, 1, 1);
		entry(512 * 4 + 462, 0x05, 2, 2);
		entry(512 * 6 + 446, 0x07, 1, 1);

		var diskPartition = new wDiskPartition();
		Assert.Null(diskPartition.parse(new MemoryStream(data), 512));

		Assert.Equal(wDiskPartition.Type.MBR, diskPartition.partitionType);
		// The container is left out; the logical partitions follow at their absolute start.
		Assert.Equal(new ulong[] { 2048, 8192, 5, 7 }, diskPartition.partitionTableEntries.Select(i => i.firstLogicalBlock).ToArray());
		Assert.Equal(new ulong[] { 4096, 10, 1, 1 }, diskPartition.partitionTableEntries.Select(i => i.logicalBlockCount).ToArray());
		Assert.Equal(new byte[] { 0x80, 0x00, 0x00, 0x00 }, diskPartition.partitionTableEntries.Select(i => i.mbrPartitionTableEntry.bootableFlag).ToArray());
		Assert.All(diskPartition.partitionTableEntries, i => Assert.Null(i.gptPartitionTableEntry));
	}

	[Fact]
	public void unreadableTablesGiveAReason()
	{
		var diskPartition = new wDiskPartition();
		// No 55 AA boot signature.
		Assert.NotNull(diskPartition.parse(new MemoryStream(new byte[1024]), 512));
		// A protective MBR whose block 1 holds no "EFI PART" header.
		var mbrOnly = wGpt.createBlocks(1000, 512, 1).data;
		Array.Clear(mbrOnly, 512, 512);
		Assert.NotNull(diskPartition.parse(new MemoryStream(mbrOnly), 512));
		Assert.Equal(wDiskPartition.Type.Unknown, diskPartition.partitionType);
		Assert.Empty(diskPartition.partitionTableEntries);
		// A drive shorter than one block.
		Assert.NotNull(diskPartition.parse(new MemoryStream(new byte[100]), 512));
	}
}
