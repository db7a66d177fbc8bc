using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SelteRio
{
	/// <summary>
	/// The body encoding of the management server's replies: the UTF-8 document is GZip-compressed,
	/// then encrypted with AES-256-CBC (PKCS7 padding) under the SHA-256 hash of the UTF-8 shared
	/// password, and sent as the 16-byte IV followed by the cipher text.
	/// </summary>
	public class EncDec
	{
		/// <summary>
		/// Decrypts, then decompresses. Null when the body is too short, the password is wrong or
		/// the data is damaged.
		/// </summary>
		public byte[] decompressAndDecrypt(byte[] data, string password)
		{
			if (data == null || data.Length <= 16)
				return null;

			try
			{
				using (var sha256 = SHA256.Create())
				using (var aes = Aes.Create())
				{
					aes.Mode = CipherMode.CBC;
					aes.Padding = PaddingMode.PKCS7;
					aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""));
					var iv = new byte[16];
					Buffer.BlockCopy(data, 0, iv, 0, 16);
					aes.IV = iv;

					byte[] compressed;
					using (var decryptor = aes.CreateDecryptor())
						compressed = decryptor.TransformFinalBlock(data, 16, data.Length - 16);

					using (var gzip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))
					using (var output = new MemoryStream())
					{
						gzip.CopyTo(output);
						return output.ToArray();
					}
				}
			}
			catch
			{
				return null;
			}
		}
	}
}
