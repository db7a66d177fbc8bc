/*
 * Tests VHD parsing and differencing-child creation against a minimal dynamic VHD built byte by
 * byte, the tree ordering of parsed VHD files, and GPT block creation. dynamicVhd assembles the
 * image with put, which writes big-endian fields, and sign, which fills each structure's checksum.
 * writeVhd stores such an image, with a fresh unique id, in a temp folder shared by all tests of
 * the run. The tests read the results back through wVhd, wParentChildrenStatic, wGpt and the GPT
 * header and entry readers, and check fields at their spec offsets.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using wLibrary;
using Xunit;

public class DiskTests
{
	/// <summary>
	/// Named with a new GUID so that separate runs never share a folder; it is created when the
	/// class is first used.
	/// </summary>
	static readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wLibraryTests-" + Guid.NewGuid().ToString("N"))).FullName;

	/// <summary>
	/// Writes the low size bytes of value, most significant first: put(b, 8, 2, 4) gives 00 00 00
	/// 02 at bytes 8 to 11.
	/// </summary>
	static void put(byte[] b, int offset, ulong value, int size)
	{
		for(var i = 0; i < size; i++) b[offset + i] = (byte)(value >> (8 * (size - 1 - i)));
	}

	// VHD checksum: one's complement of the byte sum with the checksum field taken as zero.
	static void sign(byte[] b, int length, int checksumOffset)
	{
		// The old checksum is zeroed before summing, so signing an already signed buffer again
		// still gives the right sum.
		put(b, checksumOffset, 0, 4);
		uint sum = 0;
		for(var i = 0; i < length; i++) sum += b[i];
		put(b, checksumOffset, ~sum, 4);
	}

	// The smallest dynamic VHD (VHD spec): footer, dynamic header at 512, a one-entry BAT at 1536, footer copy.
	public static byte[] dynamicVhd(byte[] uniqueId)
	{
		// Disk size and block size are both 2 << 20 = 2,097,152 bytes, so one block covers the
		// disk and the BAT needs one entry; the image is 512 + 1024 + 512 + 512 = 2560 bytes.
		var footer = new byte[512];
		Encoding.ASCII.GetBytes("conectix").CopyTo(footer, 0);
		put(footer, 8, 2, 4);            // features
		put(footer, 12, 0x00010000, 4);  // format version
		put(footer, 16, 512, 8);         // data offset
		put(footer, 40, 2 << 20, 8);     // original size
		put(footer, 48, 2 << 20, 8);     // current size
		put(footer, 60, 3, 4);           // dynamic
		uniqueId.CopyTo(footer, 68);
		sign(footer, 512, 64);
		var header = new byte[1024];
		Encoding.ASCII.GetBytes("cxsparse").CopyTo(header, 0);
		put(header, 8, ulong.MaxValue, 8);
		put(header, 16, 1536, 8);        // table offset
		put(header, 24, 0x00010000, 4);
		put(header, 28, 1, 4);           // max table entries
		put(header, 32, 2 << 20, 4);     // block size
		sign(header, 1024, 36);
		// 0xFF in every byte marks the single 4-byte entry as unallocated, and the BAT is padded
		// to a full 512-byte sector.
		var bat = Enumerable.Repeat((byte)0xFF, 512).ToArray();
		return footer.Concat(header).Concat(bat).Concat(footer).ToArray();
	}

	public static string writeVhd(string name)
	{
		var path = Path.Combine(dir, name);
		File.WriteAllBytes(path, dynamicVhd(Guid.NewGuid().ToByteArray()));
		return path;
	}

	[Fact]
	public void vhdParseAndCreateChild()
	{
		var parentPath = writeVhd("base.vhd");
		var parent = wVhd.parse(parentPath);
		Assert.NotNull(parent);
		Assert.True(parent.footer.diskType == 3 && parent.footer.dataOffset == 512 && parent.footer.currentSize == 2 << 20);
		Assert.True(parent.header.tableOffset == 1536 && parent.header.maxTableEntries == 1 && parent.header.blockSize == 2 << 20);
		Assert.False(parent.hasParent);

		var childPath = Path.Combine(dir, "child.vhd");
		// A non-null result means success; the child is type 4, names the parent by the path
		// given, and copies the parent's unique id while getting its own.
		Assert.NotNull(wVhd.createChild(parentPath, childPath));
		var child = wVhd.parse(childPath);
		Assert.NotNull(child);
		Assert.True(child.footer.diskType == 4);
		Assert.Equal(parentPath, child.header.parentUnicodeName);
		Assert.Equal(parent.footer.uniqueId, child.header.parentUniqueId);
		Assert.NotEqual(parent.footer.uniqueId, child.footer.uniqueId);
		Assert.True(child.isParent(parent));

		var bytes = File.ReadAllBytes(childPath);
		var entry1 = child.header.parentLocatorEntry1;
		// The first parent locator points at the parent path stored as UTF-16 inside the child
		// file.
		Assert.Equal(parentPath, Encoding.Unicode.GetString(bytes, (int)entry1.platformDataOffset, (int)entry1.platformDataLength));
		Assert.True(bytes.Skip((int)child.header.tableOffset).Take(4096).All(b => b == 0xFF)); // every block unallocated
		Assert.Equal(child.footer.bytes, bytes.Skip(bytes.Length - 512).ToArray());
	}

	[Fact]
	public void vhdWithBadChecksumOrCookieIsRejected()
	{
		var good = dynamicVhd(new byte[16]);
		var path = Path.Combine(dir, "bad.vhd");

		var badFooterSum = (byte[])good.Clone();
		// Each broken copy changes one thing: byte 40 changed without re-signing breaks the footer
		// checksum, byte 540 the header checksum, the cookie is changed and then re-signed so only
		// the cookie is wrong, and the 100-byte prefix is too short for a footer.
		badFooterSum[40] ^= 1;
		var badHeaderSum = (byte[])good.Clone();
		badHeaderSum[512 + 28] ^= 1;
		var badCookie = (byte[])good.Clone();
		badCookie[0] = (byte)'C';
		sign(badCookie, 512, 64);
		foreach(var bytes in new[] { badFooterSum, badHeaderSum, badCookie, good.Take(100).ToArray() })
		{
			File.WriteAllBytes(path, bytes);
			Assert.Null(wVhd.parse(path));
			// createChild must refuse every parent that parse rejects.
			Assert.Null(wVhd.createChild(path, path + ".child"));
		}

		Assert.Null(wVhd.parse(Path.Combine(dir, "missing.vhd")));
	}

	[Fact]
	public void parentChildTreesFromVhdFiles()
	{
		var a = writeVhd("a.vhd");
		var b = writeVhd("b.vhd");
		wVhd.createChild(a, Path.Combine(dir, "a2.vhd"));
		wVhd.createChild(a, Path.Combine(dir, "a1.vhd"));
		wVhd.createChild(Path.Combine(dir, "a1.vhd"), Path.Combine(dir, "a1x.vhd"));
		// none.vhd does not exist and is dropped, so five of the six paths parse.
		var vhds = wVhd.parse(new[] { "a1x.vhd", "b.vhd", "a2.vhd", "a.vhd", "a1.vhd", "none.vhd" }.Select(i => Path.Combine(dir, i)));
		Assert.Equal(5, vhds.Count);

		var list = wParentChildrenStatic.calc(vhds);
		// calc puts each parent before its children, so a1 and its child a1x come before a2 even
		// though a2 was made first and listed earlier.
		Assert.Equal(new[] { "a.vhd", "a1.vhd", "a1x.vhd", "a2.vhd", "b.vhd" }, list.Select(i => i.fileNameOnly));
		Assert.True(list[0].getParent() == null && list[4].getParent() == null);
		Assert.Same(list[0], list[1].getParent());
		Assert.Same(list[1], list[2].getParent());
		Assert.Equal(2, list[0].getChildren().Count);

		// reset clears every parent and child link that calc set.
		wParentChildrenStatic.reset(list);
		Assert.True(list.All(i => i.getParent() == null && i.getChildren().Count == 0));
	}

	[Fact]
	public void gptBlocks()
	{
		// 1000 usable sectors of 512 bytes: sectors 0 to 33 hold the protective MBR, the header
		// and 32 sectors of entries (128 × 128 = 16384 bytes). That makes usable space 34 to 1033,
		// puts the backup entries at 1034 and the backup header at 1066, and gives 33 trailing
		// blocks.
		var blocks = wGpt.createBlocks(1000, 512, 7);
		var data = blocks.firstBlocks.data;
		Assert.True(blocks.firstBlocks.count == 34 && blocks.lastBlocks.number == 1034 && blocks.lastBlocks.count == 33);

		// Protective MBR
		Assert.True(data[446 + 4] == 0xEE && BitConverter.ToUInt32(data, 446 + 8) == 1 && data[510] == 0x55 && data[511] == 0xAA);

		// crc32 is checked against the known CRC-32 of the ASCII digits 1 to 9 before the header
		// checksums below rely on it.
		Assert.Equal(0xCBF43926u, wGptHeader.crc32(Encoding.ASCII.GetBytes("123456789"), 0, 9));
		var header = new wGptHeader(data, 512);
		Assert.Equal("EFI PART", Encoding.ASCII.GetString(header.signature));
		Assert.True(header.headerSize == 92 && header.myLBA == 1 && header.alternateLBA == 1066 && header.partitionEntryLBA == 2);
		Assert.True(header.firstUsableLBA == 34 && header.lastUsableLBA == 1033);
		Assert.Equal(header.calcHeaderCRC32(), header.headerCRC32);
		Assert.Equal(wGptHeader.crc32(data, 1024, 128 * 128), header.partitionEntryArrayCRC32);

		var entry = new wGptPartitionEntry(data, 1024);
		Assert.Equal(wGpt.PARTITION_TYPE_BASIC_DATA_PARTITION, entry.partitionTypeGUID);
		Assert.True(entry.startingLBA == 34 && entry.endingLBA == 1033);
		Assert.NotEqual(new byte[16], entry.uniquePartitionGUID);

		// The backup header is read from the same array at 34 * 512, just past the 34 leading
		// blocks; it points back at LBA 1 and at its own entries at 1034.
		var backup = new wGptHeader(data, 34 * 512);
		Assert.True(backup.myLBA == 1066 && backup.alternateLBA == 1 && backup.partitionEntryLBA == 1034);
		Assert.Equal(backup.calcHeaderCRC32(), backup.headerCRC32);
		Assert.Equal(header.diskGUID, backup.diskGUID);
		// A second call with the same arguments gives the same disk GUID, found at 0x38 in the
		// header at 512.
		Assert.Equal(header.diskGUID, wGpt.createBlocks(1000, 512, 7).data.Skip(512 + 0x38).Take(16).ToArray());
	}
}
