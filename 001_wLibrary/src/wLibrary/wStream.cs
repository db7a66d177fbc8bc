/*
 * Reads and writes a length-prefixed binary format over one Stream, and each write method has a
 * read method that undoes it, so a reader must call them in the order the values were written.
 * Integers pass through writeBigEndian and readBigEndian. Strings and byte arrays are checked by
 * checkLength before their length prefix is written, so a value that is too long throws before any
 * of its bytes reach the stream. readBytes throws EndOfStreamException when the data runs out
 * before a value is complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace wLibrary
{
	/// <summary>
	/// Binary reader/writer over a stream. Numbers are big-endian; strings are UTF-8 behind a byte
	/// (or ushort) length; a nullable value is a bool flag followed by the value when present.
	/// </summary>
	public class wStream : IDisposable
	{
		public Stream stream;

		public wStream() : this(new MemoryStream())
		{
		}

		public wStream(Stream stream)
		{
			this.stream = stream;
		}

		/// <summary>
		/// The slice is opened read-only, so it can only be read; with publiclyVisible true,
		/// getBytes returns just the slice through ToArray.
		/// </summary>
		public wStream(byte[] bytes, int index, int length) : this(new MemoryStream(bytes, index, length, false, true))
		{
		}

		public virtual byte[] getBytes()
		{
			if(stream is MemoryStream memoryStream)
			{
				return memoryStream.ToArray();
			}

			// For any other stream, getBytes reads everything from position 0 and then restores
			// the caller's position, so the stream must be seekable.
			var position = stream.Position;
			stream.Position = 0;
			var bytes = readBytes((int)stream.Length);
			stream.Position = position;
			return bytes;
		}

		public virtual long availableLength
		{
			get { return stream.Length - stream.Position; }
		}

		public void Dispose()
		{
			stream?.Dispose();
		}

		// length -1 writes from index to the end of bytes.
		public void writeBytes(byte[] bytes, int index, int length)
		{
			stream.Write(bytes, index, length == -1 ? bytes.Length - index : length);
		}

		public void writeByte(byte value)
		{
			stream.WriteByte(value);
		}

		public void writeBool(bool value)
		{
			writeByte(value ? (byte)1 : (byte)0);
		}

		void writeUShort(ushort value)
		{
			writeBigEndian(value, 2);
		}

		public void writeInt(int value)
		{
			writeBigEndian((uint)value, 4);
		}

		public void writeLong(long value)
		{
			writeBigEndian((ulong)value, 8);
		}

		public void writeLongNullable(long? value)
		{
			writeBool(value.HasValue);
			if(value.HasValue)
			{
				writeLong(value.Value);
			}
		}

		// A null string is written as an empty one.
		public void writeStringByteLength(string value)
		{
			// The limit is 255 UTF-8 bytes, not characters: 100 characters of three bytes each
			// make 300 bytes, and writeBytesByteLength then throws.
			writeBytesByteLength(Encoding.UTF8.GetBytes(value ?? ""));
		}

		public void writeStringUShortLength(string value)
		{
			var bytes = Encoding.UTF8.GetBytes(value ?? "");
			checkLength(bytes.Length, ushort.MaxValue);
			writeUShort((ushort)bytes.Length);
			writeBytes(bytes, 0, bytes.Length);
		}

		public void writeStringsByteLength(IEnumerable<string> values)
		{
			var list = new List<string>(values);
			// At most 255 strings fit, as the count is written as one byte.
			checkLength(list.Count, byte.MaxValue);
			writeByte((byte)list.Count);
			foreach(var i in list)
			{
				writeStringByteLength(i);
			}
		}

		public void writeBytesByteLength(byte[] value)
		{
			value = value ?? new byte[0];
			checkLength(value.Length, byte.MaxValue);
			writeByte((byte)value.Length);
			writeBytes(value, 0, value.Length);
		}

		public byte[] readBytes(int length)
		{
			var bytes = new byte[length];
			var read = 0;
			while(read < length)
			{
				// Read may return fewer bytes than asked for, so the loop continues until the
				// whole length has arrived.
				var n = stream.Read(bytes, read, length - read);
				if(n <= 0)
				{
					throw new EndOfStreamException();
				}

				read += n;
			}

			return bytes;
		}

		public byte readByte()
		{
			var value = stream.ReadByte();
			if(value < 0)
			{
				throw new EndOfStreamException();
			}

			return (byte)value;
		}

		public bool readBool()
		{
			return readByte() != 0;
		}

		ushort readUShort()
		{
			return (ushort)readBigEndian(2);
		}

		public int readInt()
		{
			return (int)readBigEndian(4);
		}

		public long readLong()
		{
			return (long)readBigEndian(8);
		}

		public ulong readULong()
		{
			return readBigEndian(8);
		}

		public ulong? readULongNullable()
		{
			// This reads the 8 bytes that writeLongNullable writes, taken as unsigned, so a
			// written -1 reads back as ulong.MaxValue.
			return readBool() ? readULong() : (ulong?)null;
		}

		public string readStringByteLength()
		{
			return Encoding.UTF8.GetString(readBytes(readByte()));
		}

		public string readStringUShortLength()
		{
			return Encoding.UTF8.GetString(readBytes(readUShort()));
		}

		public string[] readStringsByteLength()
		{
			var values = new string[readByte()];
			for(var i = 0; i < values.Length; i++)
			{
				values[i] = readStringByteLength();
			}

			return values;
		}

		// A null written by writeBytesByteLength reads back as null.
		public byte[] readBytesByteLength()
		{
			var length = readByte();
			// An empty array is also written as length 0, so it reads back as null too.
			return length == 0 ? null : readBytes(length);
		}

		void writeBigEndian(ulong value, int size)
		{
			// The most significant byte goes first: 0x01020304 with size 4 writes 01 02 03 04, the
			// first byte coming from the shift by 24.
			for(var i = size - 1; i >= 0; i--)
			{
				stream.WriteByte((byte)(value >> (i * 8)));
			}
		}

		ulong readBigEndian(int size)
		{
			ulong value = 0;
			foreach(var i in readBytes(size))
			{
				// Each byte shifts the earlier ones up by 8: reading 01 02 gives 0x01, then
				// 0x0102.
				value = value << 8 | i;
			}

			return value;
		}

		static void checkLength(int length, int max)
		{
			if(length > max)
			{
				throw new ArgumentOutOfRangeException(nameof(length), $"{length} is longer than {max}.");
			}
		}
	}
}
