/*
 * Converts between JSON and objects in two styles. The generic methods, typed by T, use
 * DataContractJsonSerializer with the simple dictionary format. The untyped object methods use
 * JavaScriptSerializer with its length limit raised to int.MaxValue. File and string entry points
 * funnel into the bytes or string parsers, and errors are caught and reported through a false
 * return, a default out value or null rather than exceptions.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;

namespace wLibrary
{
	public class wJson
	{
		/// <summary>
		/// A negative count means the rest of the array from index; e.g. a 100-byte array with
		/// index 10 reads 90 bytes. The stream wraps the caller's array read-only.
		/// </summary>
		public static bool deserializeJsonFromBytes<T>(out T t, byte[] bytes, int index = 0, int count = -1) where T : class
		{
			t = default(T);
			if(bytes == null)
			{
				return false;
			}

			if(count < 0)
			{
				count = bytes.Length - index;
			}

			try
			{
				var serializer = new DataContractJsonSerializer(
					typeof(T),
					new DataContractJsonSerializerSettings
					{
						UseSimpleDictionaryFormat = true,
					});

				using(var memoryStream = new MemoryStream(bytes, index, count, false))
				{
					t = (T)serializer.ReadObject(memoryStream);
					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Reads the file as text with Encoding.Default unless an encoding is given, then hands the
		/// text to the string overload, which encodes it again as UTF-8 for parsing.
		/// </summary>
		public static bool deserializeJsonFromFile<T>(out T t, string fileName, Encoding encoding = null) where T : class
		{
			t = default(T);
			if(fileName == null)
			{
				return false;
			}

			try
			{
				return deserializeJsonFromString(out t, File.ReadAllText(fileName, encoding ?? Encoding.Default));
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The serializer reads a stream, so the text is first encoded to bytes (UTF-8 unless
		/// another encoding is passed).
		/// </summary>
		public static bool deserializeJsonFromString<T>(out T t, string str, Encoding encoding = null) where T : class
		{
			t = default(T);
			if(str == null)
			{
				return false;
			}

			var bytes = (encoding ?? Encoding.UTF8).GetBytes(str);
			return deserializeJsonFromBytes(out t, bytes);
		}

		public static object deserializeJsonFromBytes(byte[] bytes, Encoding encoding = null)
		{
			if(bytes == null)
			{
				return null;
			}

			try
			{
				return deserializeJsonFromString((encoding ?? Encoding.UTF8).GetString(bytes));
			}
			catch
			{
				return false;
			}
		}

		public static object deserializeJsonFromFile(string fileName, Encoding encoding = null)
		{
			if(fileName == null)
			{
				return null;
			}

			try
			{
				return deserializeJsonFromString(File.ReadAllText(fileName, encoding ?? Encoding.Default));
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Returns JavaScriptSerializer's loose object graph of dictionaries, arrays and
		/// primitives, or null for null or invalid input.
		/// </summary>
		public static object deserializeJsonFromString(string str)
		{
			if(str == null)
			{
				return null;
			}

			try
			{
				return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(str);
			}
			catch
			{
				return null;
			}
		}

#pragma warning disable CA1062
		/// <summary>
		/// Serializes into memory first, so the file is only written once serialization has
		/// succeeded. With indent true, nesting uses two spaces; the file is written as UTF-8.
		/// </summary>
		public static bool serializeJsonToFile<T>(T data, bool indent, string fileName) where T : class
		{
			if(data == null)
			{
				return false;
			}

			try
			{
				using(var memoryStream = new MemoryStream())
				{
					using(var writer = JsonReaderWriterFactory.CreateJsonWriter(memoryStream, Encoding.UTF8, true, indent, "  "))
					{
						var serializer = new DataContractJsonSerializer(
							typeof(T),
							new DataContractJsonSerializerSettings
							{
								UseSimpleDictionaryFormat = true,
							});
						serializer.WriteObject(writer, data);
						// Flush before ToArray, otherwise buffered output can be missing from the
						// stream.
						writer.Flush();

						File.WriteAllText(fileName, Encoding.UTF8.GetString(memoryStream.ToArray()), Encoding.UTF8);
					}
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Same pipeline as serializeJsonToFile, but returns the text; null for null data or any
		/// failure.
		/// </summary>
		public static string serializeJsonToString<T>(T data, bool indent) where T : class
		{
			if(data == null)
			{
				return null;
			}

			try
			{
				using(var memoryStream = new MemoryStream())
				{
					using(var writer = JsonReaderWriterFactory.CreateJsonWriter(memoryStream, Encoding.UTF8, true, indent, "  "))
					{
						var serializer = new DataContractJsonSerializer(
							typeof(T),
							new DataContractJsonSerializerSettings
							{
								UseSimpleDictionaryFormat = true,
							});
						serializer.WriteObject(writer, data);
						writer.Flush();

						return Encoding.UTF8.GetString(memoryStream.ToArray());
					}
				}
			}
			catch
			{
				return null;
			}
		}
#pragma warning restore

		/// <summary>
		/// Untyped counterpart using JavaScriptSerializer, which produces compact, unindented
		/// output.
		/// </summary>
		public static string serializeJsonToString(object data)
		{
			if(data == null)
			{
				return null;
			}

			try
			{
				return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(data);
			}
			catch
			{
				return null;
			}
		}
	}
}
