/*
 * Frames binary messages as caller-supplied signature bytes, one version byte, one id byte, then a
 * big-endian Int32 total length covering the whole packet, header included. Building writes the
 * header with a placeholder length that getBytes patches. Parsing checks the signature and length,
 * returns null when more bytes are needed, and throws on malformed data.
 */
using System;
using System.IO;
using System.Net;

namespace wLibrary
{
	public class wPacket : wStream
	{
		const int headerSize = 1 + 1 + 4; // version + id + length
		public byte[] sign;
		public byte version;
		public byte id;
		public int length;

		public wPacket(byte[] sign, byte version, byte id) : base(new MemoryStream(2048))
		{
			// write header
			writeBytes(sign, 0, -1);
			writeByte(version);
			writeByte(id);
			// Placeholder, overwritten in getBytes with the final size.
			writeInt(-1);

			this.sign = sign;
			this.version = version;
			this.id = id;
		}

		wPacket(byte[] bytes, int index, int length) : base(bytes, index, length)
		{
		}

		public static wPacket createFromBytes(byte[] sign, byte[] bytes, int index = 0, int length = -1)
		{
			if(length == -1)
			{
				length = bytes.Length - index;
			}

			// Null means incomplete: e.g. a 2-byte sign needs at least 8 bytes before the header
			// can be read.
			if(length <= 0 || length < sign.Length + headerSize)
			{
				return null;
			}

			// check packet signature
#pragma warning disable CA1062
			for(var i = 0; i < sign.Length; i++)
			{
				if(bytes[index + i] != sign[i])
				{
					throw new Exception("Packet sign is not correct.");
				}
			}
#pragma warning restore

			// check length
			var packetLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, index + sign.Length + 2));
			if(packetLength < sign.Length + headerSize)
			{
				throw new Exception("Packet length is not correct.");
			}

			// Fewer bytes than the declared length: incomplete, so the caller should wait for more
			// data.
			if(length < packetLength)
			{
				return null;
			}

			// read header
			var packet = new wPacket(bytes, index, packetLength);
			packet.sign = packet.readBytes(sign.Length);
			packet.version = packet.readByte();
			packet.id = packet.readByte();
			packet.length = packet.readInt();

			return packet;
		}

		public static wPacket createFromStream(byte[] sign, MemoryStream stream)
		{
			var length = stream.Length - stream.Position;
			if(length <= 0)
			{
				return null;
			}

			var packet = createFromBytes(sign, stream.GetBuffer(), (int)stream.Position, (int)length);
			if(packet != null)
			{
				// Advances past the consumed packet, so a stream can hold several back-to-back
				// packets; when incomplete, the position is left unchanged.
				stream.Position += packet.length;
			}

			return packet;
		}

		public override byte[] getBytes()
		{
			var bytes = base.getBytes();

			// update length field
			Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length)), 0, bytes, sign.Length + 1 + 1, 4);

			return bytes;
		}

		public override long availableLength
		{
			get { return length - stream.Position; }
		}
	}
}
