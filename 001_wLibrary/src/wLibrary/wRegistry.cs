using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace wLibrary
{

	public static class wRegistry
	{

		/// <summary>
		/// Appends the key and all its subkeys in the text format of a regedit export (.reg),
		/// one "[key]" section per key followed by its values and a blank line. Lines end with
		/// "\r\n" whatever the platform, as .reg files do. Long hex values are not wrapped.
		/// </summary>
		public static void toString(RegistryKey key, StringBuilder output)
		{
			output.Append("[" + key.Name + "]\r\n");
			foreach (var name in key.GetValueNames())
			{
				// The unnamed default value is written as @.
				output.Append(name.Length == 0 ? "@" : "\"" + escape(name) + "\"");
				output.Append("=" + valueToString(key.GetValueKind(name), key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)) + "\r\n");
			}
			output.Append("\r\n");
			foreach (var subKeyName in key.GetSubKeyNames())
			{
				using (var subKey = key.OpenSubKey(subKeyName))
				{
					// A subkey that cannot be opened (no access) is left out.
					if (subKey != null) { toString(subKey, output); }
				}
			}
		}

		private static string escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");

		private static string valueToString(RegistryValueKind kind, object value)
		{
			switch (kind)
			{
				case RegistryValueKind.String: return "\"" + escape((string)value) + "\"";
				case RegistryValueKind.DWord: return "dword:" + unchecked((uint)(int)value).ToString("x8");
				case RegistryValueKind.QWord: return hex("hex(b):", BitConverter.GetBytes((long)value));
				case RegistryValueKind.Binary: return hex("hex:", (byte[])value);
				// Strings in hex form are UTF-16LE with their terminating nulls; a multi-string ends
				// with one more null.
				case RegistryValueKind.ExpandString: return hex("hex(2):", Encoding.Unicode.GetBytes((string)value + "\0"));
				case RegistryValueKind.MultiString: return hex("hex(7):", Encoding.Unicode.GetBytes(string.Concat(((string[])value).Select(i => i + "\0")) + "\0"));
				// REG_NONE and types .NET does not know come back as raw bytes.
				default: return hex("hex(0):", value as byte[] ?? new byte[0]);
			}
		}

		private static string hex(string prefix, byte[] bytes) => prefix + string.Join(",", bytes.Select(i => i.ToString("x2")));

	}

}
