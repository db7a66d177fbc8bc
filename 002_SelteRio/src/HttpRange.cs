using System;
using System.Globalization;

namespace SelteRio
{
	/// <summary>
	/// One byte range of a Range header, "bytes=begin-end" with both ends inclusive, or
	/// "bytes=begin-" with no end. length is the byte count of a closed range and 0 of an open one.
	/// </summary>
	public class HttpRange
	{
		public long begin;
		public long? end;
		public long length;

		/// <summary>
		/// Null when the header is absent or not one valid range: another unit, several ranges,
		/// a suffix range ("bytes=-500"), a number that does not parse, or an end before the begin.
		/// A caller that gets null serves the whole file, as HTTP lets a server ignore such a header.
		/// </summary>
		public static HttpRange parse(string rangeHeader)
		{
			if (rangeHeader == null || !rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
				return null;

			var spec = rangeHeader.Substring(6);
			var dash = spec.IndexOf('-');
			if (dash <= 0 || spec.IndexOf(',') >= 0)
				return null;

			if (!long.TryParse(spec.Substring(0, dash).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var begin))
				return null;

			var endText = spec.Substring(dash + 1).Trim();
			if (endText.Length == 0)
				return new HttpRange { begin = begin };

			if (!long.TryParse(endText, NumberStyles.None, CultureInfo.InvariantCulture, out var end) || end < begin)
				return null;

			return new HttpRange { begin = begin, end = end, length = end - begin + 1 };
		}
	}
}
