/*
 * Builds the metadata blocks of a GPT disk image: an MBR record, the primary header and a
 * one-entry array at the front, and a backup header at the back. createBlocks writes every field
 * through wGptHeader and wGptPartitionEntry views over one shared buffer, then fills in the
 * checksums.
 */
using System;

using System.Security.Cryptography;

namespace wLibrary {
    public class wGpt {
        //EBD0A0A2-B9E5-4433-87C0-68B6B72699C7
        public static byte[] PARTITION_TYPE_BASIC_DATA_PARTITION = new byte[] { 0xA2, 0xA0, 0xD0, 0xEB, 0xE5, 0xB9, 0x33, 0x44, 0x87, 0xC0, 0x68, 0xB6, 0xB7, 0x26, 0x99, 0xC7 };

        public static Blocks createBlocks(ulong blockCount, uint blockSize, uint randomSeed) {
            // This is the number of blocks for 128 entries of 128 bytes: 16384 / 512 = 32, or 4
            // for 4096-byte blocks. With 32 blocks, the front is 34 blocks and the back 33, so a
            // disk of blockCount data blocks has blockCount + 67 blocks in all.
            uint PARTITION_ENTRY_ARRAY_BLOCK_COUNT = 128 * 128 / blockSize;
            uint firstBlockCount = 2 + PARTITION_ENTRY_ARRAY_BLOCK_COUNT;
            uint lastBlockCount = PARTITION_ENTRY_ARRAY_BLOCK_COUNT + 1;

            Blocks blocks = new Blocks();
            blocks.data = new byte[(2 + (int)PARTITION_ENTRY_ARRAY_BLOCK_COUNT + 1) * (int)blockSize];
            blocks.firstBlocks = new Block {
                number = 0,
                count = firstBlockCount,
                data = blocks.data
            };
            blocks.lastBlocks = new Block {
                number = firstBlockCount + blockCount,
                count = lastBlockCount
            };

            byte[] data = blocks.firstBlocks.data;
            // A 16-byte record goes into the first MBR partition slot at offset 446, then the
            // two-byte boot signature goes at 510.
            Array.Copy(new byte[] { 0x00, 0x00, 0x02, 0x00, 0xEE, 0xFF, 0xFF, 0xFF, 0x01, 0x00, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF }, 0, data, 446, 16);
            Array.Copy(new byte[] { 0x55, 0xAA }, 0, data, 510, 2);

            // Primary header in block 1, one basic data partition over the usable blocks in block
            // 2, and the backup header in the extra last block (written behind the entry copy at
            // lastBlocks). GUIDs come from randomSeed.
            Random random = new Random((int)randomSeed);
            byte[] guid = new byte[16];
            wGptHeader header = new wGptHeader(data, (int)blockSize) {
                signature = System.Text.Encoding.ASCII.GetBytes("EFI PART"), revision = 0x00010000, headerSize = 92,
                myLBA = 1, alternateLBA = blocks.lastBlocks.number + lastBlockCount - 1,
                firstUsableLBA = firstBlockCount, lastUsableLBA = firstBlockCount + blockCount - 1,
                partitionEntryLBA = 2, numberOfPartitionEntries = 128, sizeOfPartitionEntry = 128
            };
            random.NextBytes(guid);
            header.diskGUID = guid;
            wGptPartitionEntry entry = new wGptPartitionEntry(data, 2 * (int)blockSize) {
                partitionTypeGUID = PARTITION_TYPE_BASIC_DATA_PARTITION, startingLBA = header.firstUsableLBA, endingLBA = header.lastUsableLBA
            };
            random.NextBytes(guid);
            // The guid array can be reused here, because the diskGUID setter already copied its
            // bytes into the buffer.
            entry.uniquePartitionGUID = guid;
            // The entry CRC must come before the header CRC, because the header CRC covers this
            // field.
            header.partitionEntryArrayCRC32 = wGptHeader.crc32(data, 2 * (int)blockSize, 128 * 128);
            header.headerCRC32 = header.calcHeaderCRC32();

            int backupIndex = (2 + (int)PARTITION_ENTRY_ARRAY_BLOCK_COUNT) * (int)blockSize;
            Array.Copy(data, (int)blockSize, data, backupIndex, 92);
            // The backup starts as a copy of the finished primary header, so only its own
            // position, the other header's position and its entry LBA change before its CRC is
            // recomputed.
            wGptHeader backup = new wGptHeader(data, backupIndex) { myLBA = header.alternateLBA, alternateLBA = 1, partitionEntryLBA = blocks.lastBlocks.number };
            backup.headerCRC32 = backup.calcHeaderCRC32();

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
