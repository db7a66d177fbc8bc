using ObvaZa;

namespace wLibrary
{
	/// <summary>
	/// One message of the link, framed as a wPacket signed with PacketCommon.signForWmsc whose id byte
	/// is the message type. Every type carries the same body; unused fields go out empty.
	/// </summary>
	public class wWmscMessage
	{
		public const byte version = 1;

		public enum MessageType : byte
		{
			Hello = 1, // from: the sender's own id
			KeepAlive,
			SharedData, // key, data (null clears the key)
			RebootRequest, // value: reason
			Payload, // from, to, flag, data
			PowerSaving, // value
		}

		public MessageType type;
		public wWmscId from;
		public wWmscId to;
		public string key;
		public int value;
		public bool flag;
		public byte[] data;

		public byte[] toBytes()
		{
			using(var packet = new wPacket(PacketCommon.signForWmsc, version, (byte)type))
			{
				writeId(packet, from);
				writeId(packet, to);
				packet.writeStringByteLength(key ?? "");
				packet.writeInt(value);
				packet.writeBool(flag);
				packet.writeInt(data?.Length ?? -1);
				if(data?.Length > 0)
				{
					packet.writeBytes(data, 0, data.Length);
				}
				return packet.getBytes();
			}
		}

		public static wWmscMessage fromPacket(wPacket packet)
		{
			var message = new wWmscMessage { type = (MessageType)packet.id };
			message.from = readId(packet);
			message.to = readId(packet);
			message.key = packet.readStringByteLength();
			message.value = packet.readInt();
			message.flag = packet.readBool();
			var length = packet.readInt();
			message.data = length < 0 ? null : length == 0 ? new byte[0] : packet.readBytes(length);
			return message;
		}

		static void writeId(wStream stream, wWmscId id)
		{
			stream.writeByte((byte)wWmscCommon.wmscIdToSocketType(id));
			stream.writeStringByteLength(id?.key ?? "");
		}

		static wWmscId readId(wStream stream)
		{
			var type = (wWmscSocketType)stream.readByte();
			var key = stream.readStringByteLength();
			return type == 0 ? null : new wWmscId(type, key);
		}
	}
}
