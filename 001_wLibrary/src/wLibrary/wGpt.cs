using System;

using System.Security.Cryptography;

namespace wLibrary {
    public class wGpt {
        //EBD0A0A2-B9E5-4433-87C0-68B6B72699C7
        public static byte[] PARTITION_TYPE_BASIC_DATA_PARTITION = new byte[] { 0xA2, 0xA0, 0xD0, 0xEB, 0xE5, 0xB9, 0x33, 0x44, 0x87, 0xC0, 0x68, 0xB6, 0xB7, 0x26, 0x99, 0xC7 };

        /// <summary>
        /// Builds only the leading blocks in memory; lastBlocks carries a position and count but no
        /// data.
        /// </summary>
        public static Blocks createBlocks(ulong blockCount, uint blockSize, uint randomSeed) {
            // Room for 128 entries of 128 bytes; with blockSize 512 this is 32 blocks. Integer
            // division, so blockSize must divide 16384 and be at most 16384 or the count is wrong
            // or zero.
            uint PARTITION_ENTRY_ARRAY_BLOCK_COUNT = 128 * 128 / blockSize;
            // Protective boot block and header block ahead of the entry array; 34 for 512-byte
            // blocks.
            uint ALTERNATIVE_BLOCK_COUNT = 2 + PARTITION_ENTRY_ARRAY_BLOCK_COUNT;
            uint ALTERNATIVE_2_BLOCK_COUNT = PARTITION_ENTRY_ARRAY_BLOCK_COUNT + 1;

            Blocks blocks = new Blocks();
            // For 512-byte blocks, (2 + 32 + 1) * 512 = 17920 bytes, one block more than
            // firstBlocks.count covers.
            blocks.data = new byte[(2 + (int)PARTITION_ENTRY_ARRAY_BLOCK_COUNT + 1) * (int)blockSize];
            blocks.firstBlocks = new Block {
                number = 0,
                count = ALTERNATIVE_BLOCK_COUNT,
                data = blocks.data
            };
            blocks.lastBlocks = new Block {
                number = ALTERNATIVE_BLOCK_COUNT + blockCount,
                count = ALTERNATIVE_2_BLOCK_COUNT
            };

            byte[] data = blocks.firstBlocks.data;
            // A single partition record at byte 446 with type 0xEE, the protective entry that
            // marks the disk as GUID-partitioned.
            Array.Copy(new byte[] { 0x00, 0x00, 0x02, 0x00, 0xEE, 0xFF, 0xFF, 0xFF, 0x01, 0x00, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF }, 0, data, 446, 16);
            // Boot signature in the last two bytes of block 0; requires blockSize of at least 512.
            Array.Copy(new byte[] { 0x55, 0xAA }, 0, data, 510, 2);

            return blocks;
        }

        public class Blocks {
            public byte[] data;
            public Block firstBlocks;
            public Block lastBlocks;
        }
        public struct Block {
            public ulong number;
            public uint count;
            public byte[] data;
        }
    }
}
