/*
 * Reads and writes the fields of a GPT header in place inside a caller's byte array, starting at
 * index, and computes the CRC32 values the header holds. Each property maps to a fixed byte offset
 * through BitConverter, so integers are stored in host byte order. The byte-array getters return
 * copies. calcHeaderCRC32 relies on crc32 and on the stored headerSize.
 */
using System;
using System.Linq;

namespace wLibrary {
    //https://en.wikipedia.org/wiki/GUID_Partition_Table
    public class wGptHeader {
        public byte[] bytes;
        public int index = 0;

        public wGptHeader() { clear(); }
        /// <summary>
        /// Keeps the caller's array itself rather than a copy, so the setters change the caller's
        /// buffer; after clear() every property throws.
        /// </summary>
        public wGptHeader(byte[] bytes, int index = 0) { set(bytes, index); }

        public void clear() {
            this.bytes = null;
            this.index = 0;
        }

        public void set(byte[] bytes, int index = 0) {
            this.bytes = bytes;
            this.index = index;
        }

        public byte[] signature {
            get { return bytes.Skip(index).Take(8).ToArray(); }
            // Zero-fills all 8 bytes first, so a shorter value is padded with zeros and a longer
            // one is cut to 8 bytes.
            set { Array.Copy(new byte[8], 0, bytes, index, 8); Array.Copy(value, 0, bytes, index, Math.Min(8, value.Length)); }
        }
        public uint revision { get { return BitConverter.ToUInt32(bytes, index + 0x08); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x08, 4); } }
        public uint headerSize { get { return BitConverter.ToUInt32(bytes, index + 0x0C); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x0C, 4); } }
        public uint headerCRC32 { get { return BitConverter.ToUInt32(bytes, index + 0x10); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x10, 4); } }
        public UInt64 myLBA { get { return BitConverter.ToUInt64(bytes, index + 0x18); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x18, 8); } }
        public UInt64 alternateLBA { get { return BitConverter.ToUInt64(bytes, index + 0x20); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x20, 8); } }
        public UInt64 firstUsableLBA { get { return BitConverter.ToUInt64(bytes, index + 0x28); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x28, 8); } }
        public UInt64 lastUsableLBA { get { return BitConverter.ToUInt64(bytes, index + 0x30); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x30, 8); } }
        public byte[] diskGUID {
            get { return bytes.Skip(index + 0x38).Take(16).ToArray(); }
            // Copies exactly 16 bytes, so the value must hold at least 16, and later changes to
            // the passed array do not reach the header.
            set { Array.Copy(value, 0, bytes, index + 0x38, 16); }
        }
        public UInt64 partitionEntryLBA { get { return BitConverter.ToUInt64(bytes, index + 0x48); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x48, 8); } }
        public uint numberOfPartitionEntries { get { return BitConverter.ToUInt32(bytes, index + 0x50); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x50, 4); } }
        public uint sizeOfPartitionEntry { get { return BitConverter.ToUInt32(bytes, index + 0x54); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x54, 4); } }
        public uint partitionEntryArrayCRC32 { get { return BitConverter.ToUInt32(bytes, index + 0x58); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 0x58, 4); } }

        /// <summary>
        /// CRC32 of the headerSize bytes with the headerCRC32 field taken as zero.
        /// </summary>
        public uint calcHeaderCRC32() {
            // The length comes from the stored headerSize, so that field must be set before this
            // call; with 92 the range is index to index + 91.
            byte[] headerBytes = bytes.Skip(index).Take((int)headerSize).ToArray();
            // Zeroes the CRC field only in the copy, so the stored headerCRC32 is left as it was.
            Array.Clear(headerBytes, 0x10, 4);
            return crc32(headerBytes, 0, headerBytes.Length);
        }

        /// <summary>
        /// The CRC32 of zip and UEFI (reflected polynomial 0xEDB88320); "123456789" gives 0xCBF43926.
        /// </summary>
        public static uint crc32(byte[] bytes, int index, int count) {
            uint crc = 0xFFFFFFFF;
            for (int i = index; i < index + count; i++) {
                crc ^= bytes[i];
                // (uint)-(int)(crc & 1) is 0xFFFFFFFF when the bit shifted out is 1 and 0
                // otherwise, so the polynomial is XORed in only for set bits, without a branch.
                for (int k = 0; k < 8; k++) { crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            }
            // With count 0 the loop does nothing and this returns ~0xFFFFFFFF = 0.
            return ~crc;
        }
    }
}
