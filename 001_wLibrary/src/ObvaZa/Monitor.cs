/*
 * Describes a display by device name and size, compared and hashed on all three values so equal
 * monitors match in sets and lookups.
 */
namespace ObvaZa
{
	public class Monitor
	{
		public string deviceString { get; set; }
		public int width { get; set; }
		public int height { get; set; }

		public override bool Equals(object obj)
		{
			var monitor = obj as Monitor;
			if (monitor == null)
				return false;

			return ((deviceString == monitor.deviceString) && (width == monitor.width) && (height == monitor.height));
		}

		public override int GetHashCode()
		{
			return (deviceString.GetHashCode() ^ width.GetHashCode() ^ height.GetHashCode());
		}

		public override string ToString()
		{
			// Renders as, for example, "Name (1920x1080)".
			return string.Format("{0} ({1}x{2})", deviceString, width, height);
		}
	}
}
