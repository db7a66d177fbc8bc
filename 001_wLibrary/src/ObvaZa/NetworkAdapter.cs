/*
 * Lists connected network adapters from the interface table. It keeps only rows that have an IPv4
 * interface, a usable receive speed and a six-byte hardware address, and adds each one's PnP
 * device id from the registry. The result is sorted by description; any exception yields null
 * rather than an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaZa
{
	public class NetworkAdapter
	{
		static public NetworkAdapter[] get()
		{
			try
			{
				var result = new List<NetworkAdapter>();

				// Interface indexes that have an IPv4 entry; rows outside this set are skipped
				// below.
				var ipInterfaceIndexSet = wLibrary.wImport.getIpInterfaceTable(System.Net.Sockets.AddressFamily.InterNetwork).Select(i => i.InterfaceIndex).ToHashSet();

				foreach (wLibrary.wImport.MIB_IF_ROW2 row in wLibrary.wImport.getIfTable2())
				{
					if (row.FilterInterface == true)
						continue;

					if (row.NotMediaConnected == true)
						continue;

					if (row.ReceiveLinkSpeed == 0)
						continue;

					if (row.ReceiveLinkSpeed == long.MaxValue)
						continue;

					if (ipInterfaceIndexSet.Contains(row.InterfaceIndex) != true)
						continue;

					// Takes only PhysicalAddressLength bytes as uppercase hex without separators,
					// so six bytes give 12 characters.
					string physicalAddress = wLibrary.wCommon.arrayConcatenate<byte>(row.PhysicalAddress.Take(row.PhysicalAddressLength), null, (byte i) => i.ToString("X2"));
					if (physicalAddress?.Length != 12)
						continue;

					string pnpDeviceId = getPnpDeviceId(row.InterfaceGuid);

					var networkAdapter = new NetworkAdapter()
					{
						description = row.Description.Trim(),
						physicalAddress = physicalAddress,
						pnpDeviceId = pnpDeviceId,
						speed = (long)row.ReceiveLinkSpeed,
					};

					// hardwareId is the text between the first and second backslash, e.g. "A\B\C"
					// gives "B"; fewer than two pieces leave it null.
					string[] tokens = pnpDeviceId?.Split('\\');
					if ((tokens != null) && (tokens.Length >= 2))
						networkAdapter.hardwareId = tokens[1];

					result.Add(networkAdapter);
				}

				result.Sort((x, y) => x.description.CompareTo(y.description));

				return result.ToArray();
			}
			catch
			{
			}

			return null;
		}

		static private string getPnpDeviceId(Guid interfaceGuid)
		{
			try
			{
				using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Control\Network\{{4D36E972-E325-11CE-BFC1-08002BE10318}}\{{{interfaceGuid}}}\Connection"))
				{
					// Null when the key is missing, the value is not a string, or reading throws.
					return key?.GetValue("PnPInstanceId") as string;
				}
			}
			catch
			{
			}

			return null;
		}

		public string description { get; set; }
		public string hardwareId { get; set; }
		public string physicalAddress { get; set; }
		public string pnpDeviceId { get; set; }
		public long speed { get; set; }

		public override string ToString()
		{
			return description;
		}
	}
}
