using System.Security.Cryptography;

namespace wLibrary
{
	/// <summary>
	/// Random numbers from the system's cryptographic generator.
	/// </summary>
	public class wRandom
	{
		readonly RandomNumberGenerator generator = RandomNumberGenerator.Create();

		public ulong nextUInt64()
		{
			var bytes = new byte[8];
			lock(generator)
			{
				generator.GetBytes(bytes);
			}

			return System.BitConverter.ToUInt64(bytes, 0);
		}
	}
}
