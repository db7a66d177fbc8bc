using LiteDB;

namespace ObvaZa
{
	/// <summary>
	/// Stored by LiteDB except speedStr.
	/// </summary>
	public class Nic
	{
		public string description { get; set; }
		public string hardwareId { get; set; }
		public string physicalAddress { get; set; }
		public long speed { get; set; }

		public override bool Equals(object obj)
		{
			var nic = obj as Nic;
			if (nic == null)
				return false;

			return ((description == nic.description) && (hardwareId == nic.hardwareId) && (physicalAddress == nic.physicalAddress) && (speed == nic.speed));
		}

		public override int GetHashCode()
		{
			// speed is left out of the hash. Equal objects still hash alike because Equals
			// compares a superset of these fields. A field left unset (null) hashes as 0.
			return ((description?.GetHashCode() ?? 0) ^ (hardwareId?.GetHashCode() ?? 0) ^ (physicalAddress?.GetHashCode() ?? 0));
		}

		[BsonIgnore]
		public string speedStr
		{
			get
			{
				// Below 1e9 the speed shows as whole megabits, e.g. 100000000 gives " (100M)".
				// From 1e9 up it shows as gigabits, e.g. 2500000000 gives " (2.5G)". The leading
				// space lets it follow the description directly.
				if (speed <= 0)
					return null;
				else if (speed < 1000 * 1000 * 1000)
					return string.Format(" ({0}M)", speed / 1000 / 1000);
				else
					return string.Format(" ({0}G)", (double)speed / 1000 / 1000 / 1000);
			}
		}

		public override string ToString()
		{
			return description;
		}
	}
}
