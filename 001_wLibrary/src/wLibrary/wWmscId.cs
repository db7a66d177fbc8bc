using System;

namespace wLibrary
{
	/// <summary>
	/// Names one peer of the link: a server by its _id, a client by its MAC as 12 hex digits. Two ids
	/// with the same type and key are equal, so an id made on either end finds the same connection.
	/// </summary>
	public class wWmscId
	{
		public wWmscSocketType type;
		public string key;

		public wWmscId(wWmscSocketType type, string key)
		{
			this.type = type;
			this.key = key;
		}

		public static wWmscId fromServerId(string serverId)
		{
			return serverId == null ? null : new wWmscId(wWmscSocketType.Server, serverId);
		}

		public static wWmscId fromMac(byte[] mac)
		{
			return mac == null ? null : new wWmscId(wWmscSocketType.Client, wCommon.bytesToHexString(mac));
		}

		public override bool Equals(object obj)
		{
			return obj is wWmscId id && id.type == type && string.Equals(id.key, key, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return (int)type ^ StringComparer.OrdinalIgnoreCase.GetHashCode(key ?? "");
		}

		public override string ToString()
		{
			return $"{type} {key}";
		}
	}
}
