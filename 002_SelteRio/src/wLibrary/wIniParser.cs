using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace wLibrary
{
	/// <summary>
	/// Reads an INI or INF file into sections. A ';' outside quotes starts a comment, and a line
	/// ending in '\' goes on in the next line. Sections of the same name are joined.
	/// </summary>
	public static class wIniParser
	{
		public class Section
		{
			/// <summary>
			/// Values of each "key = value" line in file order; a key given twice has two values.
			/// Keys and values are trimmed, and a value wholly in quotes loses them ("" in it is ").
			/// </summary>
			public Dictionary<string, List<string>> keyValues;
			/// <summary>
			/// Every non-empty line of the section without its comment, for positional sections
			/// such as AddReg.
			/// </summary>
			public List<string> lines = new List<string>();

			public string getFirst(string key)
			{
				return keyValues.TryGetValue(key, out var values) && values.Count > 0 ? values[0] : null;
			}
		}

		/// <summary>
		/// With ignoreCase, section names and keys are matched case-insensitively, as INF files
		/// need. Lines before the first section are skipped.
		/// </summary>
		public static Dictionary<string, Section> parse(string path, bool ignoreCase)
		{
			var comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
			var sectionMap = new Dictionary<string, Section>(comparer);
			Section section = null;
			var pending = "";

			foreach (var rawLine in File.ReadAllLines(path))
			{
				var line = pending + removeComment(rawLine).Trim();
				if (line.EndsWith("\\"))
				{
					pending = line.Substring(0, line.Length - 1);
					continue;
				}
				pending = "";
				if (line.Length == 0) continue;

				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					var name = line.Substring(1, line.Length - 2).Trim();
					if (!sectionMap.TryGetValue(name, out section))
						sectionMap[name] = section = new Section { keyValues = new Dictionary<string, List<string>>(comparer) };
					continue;
				}
				if (section == null) continue;

				section.lines.Add(line);
				var equal = indexOutsideQuotes(line, '=');
				if (equal < 0) continue;

				var key = unquote(line.Substring(0, equal).Trim());
				if (!section.keyValues.TryGetValue(key, out var values))
					section.keyValues[key] = values = new List<string>();
				values.Add(unquote(line.Substring(equal + 1).Trim()));
			}
			return sectionMap;
		}

		static int indexOutsideQuotes(string line, char c)
		{
			var quote = '\0';
			for (int i = 0; i < line.Length; i++)
			{
				if (quote != '\0')
				{
					if (line[i] == quote) quote = '\0';
				}
				else if (line[i] == '"') quote = '"';
				else if (line[i] == c) return i;
			}
			return -1;
		}

		static string removeComment(string line)
		{
			var index = indexOutsideQuotes(line, ';');
			return index < 0 ? line : line.Substring(0, index);
		}

		static string unquote(string str)
		{
			if (str.Length < 2 || str[0] != '"' || str[str.Length - 1] != '"') return str;
			var inner = str.Substring(1, str.Length - 2);
			return inner.Replace("\"\"", "").Contains("\"") ? str : inner.Replace("\"\"", "\"");
		}
	}
}
