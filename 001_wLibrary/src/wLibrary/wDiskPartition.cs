using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace wLibrary
{

	/// <summary>
	/// The partition table of a drive, read straight from its blocks: the primary entries of an
	/// MBR and the logical partitions in its extended partition, or the entries of a GPT behind
	/// its protective MBR.
	/// </summary>
	public class wDiskPartition
	{

		public enum Type
		{
			Unknown,
			MBR,
			GPT,
		}

		public class MbrPartitionTableEntry
		{
			public byte bootableFlag;
			public byte partitionType;
			public uint firstLBA;
			public uint sectorCount;
		}

		/// <summary>
		/// One used entry; exactly one of mbrPartitionTableEntry and gptPartitionTableEntry is set.
		/// </summary>
		public class PartitionTableEntry
		{
			public ulong firstLogicalBlock;
			public ulong logicalBlockCount;
			public MbrPartitionTableEntry mbrPartitionTableEntry;
			public wGptPartitionEntry gptPartitionTableEntry;
		}

		public Type partitionType;
		public ulong blockSize;
		public List<PartitionTableEntry> partitionTableEntries = new List<PartitionTableEntry>();

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
		private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

		/// <summary>
		/// Reads the drive at devicePath, e.g. \\.\PhysicalDrive0 (needs administrator rights).
		/// Returns null on success, or why it failed.
		/// </summary>
		public string parse(string devicePath)
		{
			try
			{
				// GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING
				using (var handle = CreateFileW(devicePath, wImport.GENERIC_READ, wImport.FILE_SHARE_READ | wImport.FILE_SHARE_WRITE, IntPtr.Zero, wImport.OPEN_EXISTING, 0, IntPtr.Zero))
				{
					if (handle.IsInvalid) { return new Win32Exception().Message; }
					// IOCTL_DISK_GET_DRIVE_GEOMETRY returns a DISK_GEOMETRY, BytesPerSector at offset 20.
					var geometry = new byte[24];
					if (!DeviceIoControl(handle, 0x70000, IntPtr.Zero, 0, geometry, (uint)geometry.Length, out _, IntPtr.Zero)) { return new Win32Exception().Message; }
					// Buffer size 1 turns buffering off, so each read is the block-aligned one asked
					// for, as a raw drive requires.
					using (var stream = new FileStream(handle, FileAccess.Read, 1))
					{
						return parse(stream, BitConverter.ToUInt32(geometry, 20));
					}
				}
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		/// <summary>
		/// Reads the partition table from a stream over a drive's blocks of blockSize bytes.
		/// Returns null on success, or why it failed.
		/// </summary>
		public string parse(Stream stream, ulong blockSize)
		{
			this.blockSize = blockSize;
			partitionType = Type.Unknown;
			partitionTableEntries.Clear();

			var mbr = readBlocks(stream, 0, 1);
			if (mbr == null || mbr[510] != 0x55 || mbr[511] != 0xAA) { return "No MBR boot signature."; }
			var mbrEntries = new List<MbrPartitionTableEntry>();
			for (var offset = 446; offset < 510; offset += 16)
			{
				var entry = mbrEntry(mbr, offset);
				// Type 0 marks an unused entry.
				if (entry.partitionType != 0) { mbrEntries.Add(entry); }
			}
			// A protective entry of type 0xEE means the real table is the GPT.
			if (!mbrEntries.Any(i => i.partitionType == 0xEE))
			{
				partitionType = Type.MBR;
				// The extended partition is only a container, as Windows numbers the partitions:
				// the logical partitions in it follow the primary ones.
				var extended = mbrEntries.FirstOrDefault(isExtended);
				mbrEntries.RemoveAll(isExtended);
				// Each extended boot record holds a logical partition, from the record's block,
				// and the next record, from the extended partition's start.
				for (var ebrLBA = extended?.firstLBA ?? 0; ebrLBA != 0;)
				{
					var ebr = readBlocks(stream, ebrLBA, 1);
					if (ebr == null || ebr[510] != 0x55 || ebr[511] != 0xAA) { break; }
					var logical = mbrEntry(ebr, 446);
					logical.firstLBA += ebrLBA;
					if (logical.partitionType != 0) { mbrEntries.Add(logical); }
					var next = mbrEntry(ebr, 462);
					// The chain only goes on towards the end of the drive.
					ebrLBA = isExtended(next) && extended.firstLBA + next.firstLBA > ebrLBA ? extended.firstLBA + next.firstLBA : 0;
				}
				partitionTableEntries.AddRange(mbrEntries.Select(i => new PartitionTableEntry() { firstLogicalBlock = i.firstLBA, logicalBlockCount = i.sectorCount, mbrPartitionTableEntry = i }));
				return null;
			}

			// The GPT header is in block 1.
			var header = new wGptHeader(readBlocks(stream, 1, 1));
			if (header.bytes == null || !header.signature.SequenceEqual(Encoding.ASCII.GetBytes("EFI PART"))) { return "No GPT header signature."; }
			if (header.sizeOfPartitionEntry < 128) { return "GPT partition entries are too small."; }
			var entriesLength = (ulong)header.numberOfPartitionEntries * header.sizeOfPartitionEntry;
			var entries = readBlocks(stream, header.partitionEntryLBA, (entriesLength + blockSize - 1) / blockSize);
			if (entries == null) { return "GPT partition entries are beyond the end of the drive."; }
			partitionType = Type.GPT;
			for (var i = 0u; i < header.numberOfPartitionEntries; i++)
			{
				var entry = new wGptPartitionEntry(entries, (int)(i * header.sizeOfPartitionEntry));
				// An all-zero type GUID marks an unused entry.
				if (entry.partitionTypeGUID.All(b => b == 0)) { continue; }
				partitionTableEntries.Add(new PartitionTableEntry() { firstLogicalBlock = entry.startingLBA, logicalBlockCount = entry.endingLBA - entry.startingLBA + 1, gptPartitionTableEntry = entry });
			}
			return null;
		}

		private static MbrPartitionTableEntry mbrEntry(byte[] block, int offset)
		{
			return new MbrPartitionTableEntry()
			{
				bootableFlag = block[offset],
				partitionType = block[offset + 4],
				firstLBA = BitConverter.ToUInt32(block, offset + 8),
				sectorCount = BitConverter.ToUInt32(block, offset + 12),
			};
		}

		private static bool isExtended(MbrPartitionTableEntry entry) => entry.partitionType == 0x05 || entry.partitionType == 0x0F;

		/// <summary>
		/// Null when the stream ends before count whole blocks are read.
		/// </summary>
		private byte[] readBlocks(Stream stream, ulong block, ulong count)
		{
			var bytes = new byte[count * blockSize];
			stream.Position = (long)(block * blockSize);
			var length = 0;
			for (int n; length < bytes.Length && (n = stream.Read(bytes, length, bytes.Length - length)) > 0; length += n) { }
			return length == bytes.Length ? bytes : null;
		}

	}

}
