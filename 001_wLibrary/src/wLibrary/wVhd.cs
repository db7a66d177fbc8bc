/*
 * Reads and creates virtual hard disk image files whose 512-byte footer and 1024-byte header are
 * kept as raw byte arrays. Typed properties on those arrays decode and encode fields in big-endian
 * order. parse reads the footer from offset 0, then the header at footer.dataOffset, and rejects
 * the file unless both cookies and checksums match. createChild loads a parent with parse,
 * rewrites that in-memory copy into a differencing child and writes it to a new file. The
 * parent/child members let images be linked into a tree by matching each image's stored parent
 * name against other images' file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace wLibrary {
	/// <summary>
	/// One parsed image: its path, its decoded footer and header, a free-form tag, and its links to
	/// a parent and children in a tree.
	/// </summary>
	public class wVhd : IComparable, wParentChildren {
		public string fileName;
		public Footer footer;
		public Header header;
		public object tag;

		/// <summary>
		/// Stays null until clearChildren runs, so addChild throws if it is called first.
		/// </summary>
		public List<wParentChildren> children;
		public wParentChildren parent;

		/// <summary>
		/// Returns null for a blank name or for any exception, so a failure partway through can
		/// leave a partly written child file.
		/// </summary>
		public static wVhd createChild(string parentFileName, string childFileName) {
			if (string.IsNullOrWhiteSpace(parentFileName)) { return null; }
			if (string.IsNullOrWhiteSpace(childFileName)) { return null; }

			try {
				// The parent's footer and header become the child's template, so the child keeps
				// the parent's sizes, geometry, block size and maxTableEntries.
				wVhd vhd = parse(parentFileName);
				if (vhd == null) { return null; }

				vhd.fileName = childFileName;
				byte[] parentUniqueId = vhd.footer.uniqueId;

				// The header will follow a 512-byte copy of the footer at the start of the file.
				vhd.footer.dataOffset = 512;
				vhd.footer.diskType = 4; // Differencing
				vhd.footer.timeStamp = 0; // the same timestamp (in binary format) between parent and child differencing VHDs is required to bypass the timestamp check by Windows for performance improvement
				byte[] childUniqueId = new byte[16];
				new Random().NextBytes(childUniqueId);
				vhd.footer.uniqueId = childUniqueId;
				// Computed only after every footer edit, since the checksum covers all other
				// footer bytes.
				vhd.footer.checksum = vhd.footer.calcChecksum();

				// Zeroes all eight inherited locator slots, so none of the parent's locators
				// survive next to the two written below.
				vhd.header.clearParentLocatorEntries();
				// The rewritten name is what goes into the absolute locator, parentUnicodeName and
				// the relative name.
				parentFileName = parentFileName.Replace(@"\\?\", @"\Device\");
				byte[] parentFileNameBytes = System.Text.Encoding.Unicode.GetBytes(parentFileName);
				// Entries are built on their own 24-byte buffers because the header's locator
				// getters return copies and setting fields on them would change nothing.
				ParentLocatorEntry absolutePathLocator = new ParentLocatorEntry() { bytes = new byte[24] };
				absolutePathLocator.platformCode = 0x57326B75; // W2ku
				absolutePathLocator.platformDataLength = (uint)parentFileNameBytes.Length;
				// The absolute path sits in the 4096-byte sector after the header, which ends at
				// 1536; the relative path takes the next sector at 8192.
				absolutePathLocator.platformDataOffset = 4096;
				absolutePathLocator.platformDataSpace = 4096;
				vhd.header.parentLocatorEntry1 = absolutePathLocator;
				// Path data is stored little-endian UTF-16 (Encoding.Unicode), unlike the
				// big-endian parentUnicodeName field.
				byte[] relativePathBytes = System.Text.Encoding.Unicode.GetBytes(@".\" + Path.GetFileName(parentFileName));
				ParentLocatorEntry relativePathLocator = new ParentLocatorEntry() { bytes = new byte[24] };
				relativePathLocator.platformCode = 0x57327275; // W2ru
				relativePathLocator.platformDataLength = (uint)relativePathBytes.Length;
				relativePathLocator.platformDataOffset = 8192;
				relativePathLocator.platformDataSpace = 4096;
				vhd.header.parentLocatorEntry2 = relativePathLocator;

				vhd.header.parentTimeStamp = 0;
				// Throws if the name encodes to more than 512 bytes; the catch then returns null.
				vhd.header.parentUnicodeName = parentFileName;
				vhd.header.parentUniqueId = parentUniqueId;
				vhd.header.tableOffset = 12288; // Block Allocation Table at offset 12288
				// Header checksum is computed last, after the locators, parent id and table offset
				// are set.
				vhd.header.checksum = vhd.header.calcChecksum();

				// FileMode.Create truncates any existing file with the child's name.
				using (FileStream fs = new FileStream(childFileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) {
					fs.Write(vhd.footer.bytes, 0, vhd.footer.bytes.Length);

					fs.Position = (long)vhd.footer.dataOffset;
					fs.Write(vhd.header.bytes, 0, vhd.header.bytes.Length);

					fs.Position = (long)vhd.header.parentLocatorEntry1.platformDataOffset;
					fs.Write(parentFileNameBytes, 0, parentFileNameBytes.Length);

					fs.Position = (long)vhd.header.parentLocatorEntry2.platformDataOffset;
					fs.Write(relativePathBytes, 0, relativePathBytes.Length);

					// Each table entry takes 4 bytes, and the size is rounded up to whole
					// 4096-byte sectors. For example, 1000 entries give 4000 bytes, which rounds
					// to 4096; 2048 entries give exactly 8192.
					uint tableLength = vhd.header.maxTableEntries * 4;
					tableLength = (tableLength + 4095) / 4096 * 4096;

					// Filling every byte with 255 makes each entry read 0xFFFFFFFF, which marks
					// its block as unallocated, so the new child starts with no data of its own.
					byte[] tableBytes = new byte[tableLength];
					for (int n = 0; n < tableLength; n++) {
						tableBytes[n] = 255;
					}

					fs.Position = (long)vhd.header.tableOffset;
					fs.Write(tableBytes, 0, tableBytes.Length);

					// Written at the current position, just past the table (12288 + tableLength),
					// which leaves a trailing copy of the footer at the end of the file.
					fs.Write(vhd.footer.bytes, 0, vhd.footer.bytes.Length);
				}

				return vhd;
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Files that fail to parse are dropped without notice, and the rest keep the input order.
		/// </summary>
		public static List<wVhd> parse(IEnumerable<string> fileNames) {
			List<wVhd> list = new List<wVhd>();

			foreach (string fileName in fileNames) {
				wVhd vhd = parse(fileName);
				if (vhd != null) { list.Add(vhd); }
			}

			return list;
		}

		/// <summary>
		/// Returns null for an empty name, a short read, a wrong cookie or checksum, or any
		/// exception such as a missing file.
		/// </summary>
		public static wVhd parse(string fileName) {
			if (string.IsNullOrEmpty(fileName)) { return null; }

			try {
				wVhd vhd = new wVhd();
				vhd.fileName = fileName;

				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					byte[] footerBytes = new byte[512];
					// A single Read that returns fewer than 512 bytes counts as failure, with no
					// retry.
					if (fs.Read(footerBytes, 0, footerBytes.Length) != footerBytes.Length) { return null; }
					vhd.footer = new Footer() { bytes = footerBytes };
					if (!vhd.footer.isCookieCorrect || !vhd.footer.isChecksumCorrect) { return null; }

					byte[] headerBytes = new byte[1024];
					// A dataOffset above long.MaxValue turns negative after the cast, so setting
					// Position throws and the catch returns null.
					fs.Position = (long)vhd.footer.dataOffset;
					if (fs.Read(headerBytes, 0, headerBytes.Length) != headerBytes.Length) { return null; }
					vhd.header = new Header() { bytes = headerBytes };
					if (!vhd.header.isCookieCorrect || !vhd.header.isChecksumCorrect) { return null; }
				}

				return vhd;
			} catch {
				return null;
			}
		}

		public string fileNameOnly => Path.GetFileName(fileName);

		/// <summary>
		/// parentUnicodeName has its NUL padding trimmed, so a zero-filled field gives "" and
		/// false. A null header throws here.
		/// </summary>
		public bool hasParent => header.parentUnicodeName?.Length > 0;
		public string parentFileNameOnly => Path.GetFileName(header.parentUnicodeName);

		public override string ToString() => fileName;

		/// <summary>
		/// Identical instances compare equal first; otherwise ordering is the culture-sensitive
		/// comparison of fileName.
		/// </summary>
		public int CompareTo(object obj) {
			wVhd vhd = obj as wVhd;
			if (this == vhd) { return 0; }
			return fileName.CompareTo(vhd.fileName);
		}


		public void addChild(wParentChildren child) {
			children.Add(child);
		}

		public void clearChildren() {
			children = new List<wParentChildren>();
		}

		public List<wParentChildren> getChildren() {
			return children;
		}

		public wParentChildren getParent() {
			return parent;
		}

		/// <summary>
		/// Matches on file names only, ignoring case and directories. A name stored as
		/// C:\a\Base.vhd matches a candidate at D:\b\base.VHD.
		/// </summary>
		public bool isParent(wParentChildren parent) {
			try {
				string target = this.parentFileNameOnly;
				if (string.IsNullOrEmpty(target)) { return false; }
				// A candidate that is not a wVhd yields null and so false; any exception, such as
				// a null header, also gives false.
				string candidate = (parent as wVhd)?.fileNameOnly;
				if (string.IsNullOrEmpty(candidate)) { return false; }
				return target.Equals(candidate, StringComparison.InvariantCultureIgnoreCase);
			} catch {
				return false;
			}
		}

		public void setParent(wParentChildren parent) {
			this.parent = parent;
		}


		/// <summary>
		/// Accessors over a 512-byte footer buffer. Numeric fields are big-endian, and byte-array
		/// getters return copies, so changing a returned array leaves bytes unchanged.
		/// </summary>
		public class Footer {
			public byte[] bytes;

			public byte[] cookie {
				get => bytes.Take(8).ToArray();
				set => Array.Copy(value, 0, bytes, 0, 8);
			}

			public bool isCookieCorrect => cookie.SequenceEqual(new byte[] { 99, 111, 110, 101, 99, 116, 105, 120 });

			/// <summary>
			/// IPAddress.NetworkToHostOrder swaps between the file's big-endian order and the
			/// machine's order; the uint/int casts keep the bit pattern.
			/// </summary>
			public uint features {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 8));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 8, 4);
			}

			public uint fileFormatVersion {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 12));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 12, 4);
			}

			public ulong dataOffset {
				get => (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(bytes, 16));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((long)value)), 0, bytes, 16, 8);
			}

			public uint timeStamp {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 24));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 24, 4);
			}

			public uint creatorApplication {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 28));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 28, 4);
			}

			public uint creatorVersion {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 32));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 32, 4);
			}

			public uint creatorHostOs {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 36));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 36, 4);
			}

			public ulong originalSize {
				get => (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(bytes, 40));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((long)value)), 0, bytes, 40, 8);
			}

			public ulong currentSize {
				get => (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(bytes, 48));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((long)value)), 0, bytes, 48, 8);
			}

			public uint diskGeometry {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 56));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 56, 4);
			}

			public uint diskType {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 60));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 60, 4);
			}

			public uint checksum {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 64));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 64, 4);
			}

			public bool isChecksumCorrect => checksum == calcChecksum();

			public byte[] uniqueId {
				get => bytes.Skip(68).Take(16).ToArray();
				set => Array.Copy(value, 0, bytes, 68, 16);
			}

			public bool savedState {
				get => bytes[84] != 0;
				set => bytes[84] = (byte)(value ? 1 : 0);
			}

			public byte[] reserved {
				get => bytes.Skip(85).Take(427).ToArray();
				set => Array.Copy(value, 0, bytes, 85, 427);
			}

			/// <summary>
			/// One's complement of the byte sum with the 4 checksum bytes (64–67) left out. If the
			/// other 508 bytes sum to 0x1234, the result is 0xFFFFEDCB.
			/// </summary>
			public uint calcChecksum() {
				uint sum = 0;

				foreach (byte b in bytes.Take(64)) { sum += b; }
				// Skips the checksum field so the stored value does not feed into its own check.
				foreach (byte b in bytes.Skip(64 + 4).Take(512 - 68)) { sum += b; }

				sum = ~sum;

				return sum;
			}
		}

		/// <summary>
		/// Accessors over the 1024-byte header buffer, with the same big-endian and copy-on-get
		/// rules as Footer.
		/// </summary>
		public class Header {
			public byte[] bytes;

			public byte[] cookie {
				get => bytes.Take(8).ToArray();
				set => Array.Copy(value, 0, bytes, 0, 8);
			}

			public bool isCookieCorrect => cookie.SequenceEqual(new byte[] { 99, 120, 115, 112, 97, 114, 115, 101 });

			public ulong dataOffset {
				get => (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(bytes, 8));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((long)value)), 0, bytes, 8, 8);
			}

			public ulong tableOffset {
				get => (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(bytes, 16));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((long)value)), 0, bytes, 16, 8);
			}

			public uint headerVersion {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 24));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 24, 4);
			}

			public uint maxTableEntries {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 28));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 28, 4);
			}

			public uint blockSize {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 32));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 32, 4);
			}

			public uint checksum {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 36));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 36, 4);
			}

			public bool isChecksumCorrect => checksum == calcChecksum();

			public byte[] parentUniqueId {
				get => bytes.Skip(40).Take(16).ToArray();
				set => Array.Copy(value, 0, bytes, 40, 16);
			}

			public uint parentTimeStamp {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 56));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 56, 4);
			}

			public uint reserved1 {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 60));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 60, 4);
			}

			public string parentUnicodeName {
				// Decodes 512 bytes as big-endian UTF-16, which allows up to 256 UTF-16 units, and
				// trims the NUL padding.
				get => System.Text.Encoding.BigEndianUnicode.GetString(bytes.Skip(64).Take(512).ToArray()).Trim('\0');
				set {
					// Shorter names are zero-padded to 512 bytes so that leftovers from a previous
					// name are cleared.
					byte[] nameBytes = System.Text.Encoding.BigEndianUnicode.GetBytes(value);
					byte[] paddedNameBytes = new byte[512];
					Array.Copy(nameBytes, paddedNameBytes, nameBytes.Length);
					Array.Copy(paddedNameBytes, 0, bytes, 64, 512);
				}
			}

			/// <summary>
			/// Eight 24-byte slots run from offset 576 to 767. Each getter copies its slot, so
			/// changes take effect only when a whole entry is assigned back.
			/// </summary>
			public ParentLocatorEntry parentLocatorEntry1 {
				get => new ParentLocatorEntry() { bytes = bytes.Skip(576).Take(24).ToArray() };
				set => Array.Copy(value.bytes, 0, bytes, 576, 24);
			}

			public ParentLocatorEntry parentLocatorEntry2 {
				get => new ParentLocatorEntry() { bytes = bytes.Skip(600).Take(24).ToArray() };
				set => Array.Copy(value.bytes, 0, bytes, 600, 24);
			}

			public ParentLocatorEntry parentLocatorEntry3 {
				get => new ParentLocatorEntry() { bytes = bytes.Skip(624).Take(24).ToArray() };
				set => Array.Copy(value.bytes, 0, bytes, 624, 24);
			}

			public ParentLocatorEntry parentLocatorEntry4 {
				get => new ParentLocatorEntry() { bytes = bytes.Skip(648).Take(24).ToArray() };
				set => Array.Copy(value.bytes, 0, bytes, 648, 24);
			}

			public ParentLocatorEntry parentLocatorEntry5 {
				get => new ParentLocatorEntry() { bytes = bytes.Skip(672).Take(24).ToArray() };
				set => Array.Copy(value.bytes, 0, bytes, 672, 24);
			}

			public ParentLocatorEntry parentLocatorEntry6 {
				get => new ParentLocatorEntry() { bytes = bytes.Skip(696).Take(24).ToArray() };
				set => Array.Copy(value.bytes, 0, bytes, 696, 24);
			}

			public ParentLocatorEntry parentLocatorEntry7 {
				get => new ParentLocatorEntry() { bytes = bytes.Skip(720).Take(24).ToArray() };
				set => Array.Copy(value.bytes, 0, bytes, 720, 24);
			}

			public ParentLocatorEntry parentLocatorEntry8 {
				get => new ParentLocatorEntry() { bytes = bytes.Skip(744).Take(24).ToArray() };
				set => Array.Copy(value.bytes, 0, bytes, 744, 24);
			}

			public byte[] reserved2 {
				get => bytes.Skip(768).Take(256).ToArray();
				set => Array.Copy(value, 0, bytes, 768, 256);
			}

			/// <summary>
			/// Same scheme as the footer checksum, but the skipped field is at bytes 36–39 and all
			/// 1024 header bytes are covered.
			/// </summary>
			public uint calcChecksum() {
				uint sum = 0;

				foreach (byte b in bytes.Take(36)) { sum += b; }
				foreach (byte b in bytes.Skip(36 + 4).Take(1024 - 40)) { sum += b; }

				sum = ~sum;

				return sum;
			}

			/// <summary>
			/// 192 bytes is the eight 24-byte locator slots starting at 576.
			/// </summary>
			public void clearParentLocatorEntries() {
				for (int i = 0; i < 192; i++) {
					this.bytes[576 + i] = 0;
				}
			}
		}

		/// <summary>
		/// A 24-byte locator: platform code, data space, data length and reserved field at offsets
		/// 0, 4, 8 and 12, then an 8-byte data offset at 16, all big-endian. The caller must supply
		/// a 24-byte buffer.
		/// </summary>
		public class ParentLocatorEntry {
			public byte[] bytes;

			public uint platformCode {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 0));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 0, 4);
			}

			public uint platformDataSpace {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 4));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 4, 4);
			}

			public uint platformDataLength {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 8));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 8, 4);
			}

			public uint reserved {
				get => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 12));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)value)), 0, bytes, 12, 4);
			}

			public ulong platformDataOffset {
				get => (ulong)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(bytes, 16));
				set => Array.Copy(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((long)value)), 0, bytes, 16, 8);
			}
		}
	}
}
