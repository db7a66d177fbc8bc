/*
 * Reads the parent with wVhd.parse and prints it, then has wVhd.createChild write the child and
 * parses that file anew, so the child that prints is what reached the disk. Exit code 2 is a usage
 * error, 1 a parent that does not parse or a child that cannot be made or read back, and 0
 * success.
 */
using System;
using System.IO;
using wLibrary;

// Prints a VHD's footer and header, then creates its differencing child.
// Usage: VhdInfo <parent.vhd> [child.vhd]   (the child defaults to "<parent>-child.vhd" beside it)
class Program
{
	static int Main(string[] args)
	{
		if(args.Length < 1)
		{
			Console.WriteLine("Usage: VhdInfo <parent.vhd> [child.vhd]");
			return 2;
		}

		var parentPath = Path.GetFullPath(args[0]);
		var vhd = wVhd.parse(parentPath);
		if(vhd == null)
		{
			Console.WriteLine($"{parentPath}: not readable as a dynamic or differencing VHD (the only kinds wVhd reads)");
			return 1;
		}

		print(vhd);
		// Without a second argument the child goes beside the parent, so D:\disks\win.vhd gives
		// D:\disks\win-child.vhd.
		var childPath = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(Path.GetDirectoryName(parentPath), Path.GetFileNameWithoutExtension(parentPath) + "-child.vhd");
		var child = wVhd.createChild(parentPath, childPath) != null ? wVhd.parse(childPath) : null;
		if(child == null)
		{
			Console.WriteLine($"{childPath}: could not create the child");
			return 1;
		}

		Console.WriteLine();
		Console.WriteLine($"Created child {childPath}");
		print(child);
		return 0;
	}

	static void print(wVhd vhd)
	{
		var f = vhd.footer;
		var h = vhd.header;
		// Indexed by the footer's diskType, so 3 prints "Dynamic"; any value from 5 up prints "?"
		// instead of throwing.
		string[] types = { "None", "Reserved", "Fixed", "Dynamic", "Differencing" };
		Console.WriteLine($"File:              {vhd.fileName}");
		Console.WriteLine("Footer");
		Console.WriteLine($"  diskType:        {f.diskType} ({(f.diskType < types.Length ? types[f.diskType] : "?")})");
		Console.WriteLine($"  version:         0x{f.fileFormatVersion:X8}, features 0x{f.features:X8}");
		Console.WriteLine($"  currentSize:     {f.currentSize} ({wCommon.byteSizeToString((long)f.currentSize)}), original {f.originalSize}");
		Console.WriteLine($"  dataOffset:      {f.dataOffset}");
		Console.WriteLine($"  timeStamp:       {f.timeStamp}");
		Console.WriteLine($"  uniqueId:        {new Guid(f.uniqueId)}");
		Console.WriteLine($"  checksum:        0x{f.checksum:X8}");
		Console.WriteLine("Header");
		Console.WriteLine($"  tableOffset:     {h.tableOffset}");
		Console.WriteLine($"  maxTableEntries: {h.maxTableEntries}, blockSize {h.blockSize}");
		// A disk without a parent prints "(none)" whatever its header's name field holds.
		Console.WriteLine($"  parentName:      {(vhd.hasParent ? h.parentUnicodeName : "(none)")}");
		Console.WriteLine($"  parentUniqueId:  {new Guid(h.parentUniqueId)}");
		Console.WriteLine($"  checksum:        0x{h.checksum:X8}");
	}
}
