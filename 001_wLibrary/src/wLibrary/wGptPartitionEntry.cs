/*
 * Reads and writes one 128-byte GPT partition entry in place at index inside a caller's byte
 * array: the type and unique GUIDs, the first and last LBA, the attributes and a 72-byte name. The
 * byte-array getters return copies, and the setters write into the shared buffer.
 */
using System;
using System.Linq;

namespace wLibrary {
    //https://en.wikipedia.org/wiki/GUID_Partition_Table
    public class wGptPartitionEntry {
        public byte[] bytes;
        public int index;

        public wGptPartitionEntry(byte[] bytes, int index = 0) { set(bytes, index); }

        public void clear() {
            this.bytes = null;
            this.index = 0;
        }

        public void set(byte[] bytes, int index = 0) {
            this.bytes = bytes;
            this.index = index;
        }

        public byte[] partitionTypeGUID {
            get { return bytes.Skip(index + 0).Take(16).ToArray(); }
            // The value must hold at least 16 bytes; exactly 16 are copied.
            set { Array.Copy(value, 0, bytes, index + 0, 16); }
        }
        public byte[] uniquePartitionGUID {
            get { return bytes.Skip(index + 16).Take(16).ToArray(); }
            set { Array.Copy(value, 0, bytes, index + 16, 16); }
        }
        public ulong startingLBA { get { return BitConverter.ToUInt64(bytes, index + 32); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 32, 8); } }
        /// <summary>
        /// Inclusive last block: wGpt sets it to lastUsableLBA.
        /// </summary>
        public ulong endingLBA { get { return BitConverter.ToUInt64(bytes, index + 40); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 40, 8); } }
        public ulong attributes { get { return BitConverter.ToUInt64(bytes, index + 48); } set { var v = BitConverter.GetBytes(value); Array.Copy(v, 0, bytes, index + 48, 8); } }
        public byte[] partitionName {
            get { return bytes.Skip(index + 56).Take(72).ToArray(); }
            // Clears all 72 bytes, then copies at most 72, so a short name is zero-padded and a
            // name holds up to 36 UTF-16 code units.
            set { Array.Copy(new byte[72], 0, bytes, index + 56, 72); Array.Copy(value, 0, bytes, index + 56, Math.Min(72, value.Length)); }
        }
        /// <summary>
        /// The name as text: UTF-16LE, up to the first null.
        /// </summary>
        public string partitionNameStr => System.Text.Encoding.Unicode.GetString(partitionName).Split('\0')[0];
    }
}
