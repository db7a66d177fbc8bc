/*
 * Builds a snapshot of the machine's network adapters. get first reads the native neighbor table
 * through GetIpNetTable2, keeping rows with a usable hardware address. It then walks
 * NetworkInterface.GetAllNetworkInterfaces and wraps each adapter in a wNetworkInterfaceEntry
 * holding its IPv4 index, its matching neighbor rows, and its unicast, gateway and DNS addresses,
 * optionally restricted to one address family. The sequential structs mirror the Win32 layouts so
 * rows can be copied out of unmanaged memory. Failures at either stage are swallowed, leaving
 * partial or empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace wLibrary
{
	public class wNetworkInterfaceEntry
	{
		public NetworkInterface networkInterface;
		/// <summary>
		/// Null when the adapter has no IPv4 properties; such entries match no neighbor rows,
		/// because comparing with a null uint? is false.
		/// </summary>
		public uint? networkInterfaceIndex;
		public PhysicalAddress physicalAddress;
		public IPInterfaceProperties ipProperties;
		public List<UnicastIPAddressInformation> unicastIps;
		public List<GatewayIPAddressInformation> gatewayIps;
		public List<wNetworkInterface.MIB_IPNET_ROW2> mibIpNetRows;
		public List<IPAddress> nameServers;

		public string description
		{
			get { return networkInterface.Description; }
		}

		public string gatewayIpsStr
		{
			get { return gatewayIps.arrayConcatenate(", ", i => i.Address.ToString()); }
		}

		public string nameServersStr
		{
			get { return nameServers.arrayConcatenate(", ", i => i.ToString()); }
		}

		public string physicalAddressStr
		{
			// Hex bytes joined by dashes, e.g. 00-1A-2B-3C-4D-5E.
			get { return physicalAddress.GetAddressBytes().arrayConcatenate("-", i => $"{i:X2}"); }
		}

		public string speedStr
		{
			// Integer division truncates: 100000000 bps shows as 100 Mbps, and 1500000000 as 1
			// Gbps. A negative speed prints a dash.
			get
			{
				if(networkInterface.Speed >= 0)
				{
					if(networkInterface.Speed < 1000000000)
					{
						return $"{networkInterface.Speed / 1000 / 1000} Mbps";
					}

					return $"{networkInterface.Speed / 1000 / 1000 / 1000} Gbps";
				}

				return "-";
			}
		}

		public string unicastIpsStr
		{
			get { return unicastIps.arrayConcatenate(", ", i => i.Address.ToString()); }
		}

		public override string ToString()
		{
			return toString.Invoke(this);
		}

		/// <summary>
		/// Replaceable formatter used by ToString; assign another delegate to change how entries
		/// print.
		/// </summary>
		public Func<wNetworkInterfaceEntry, string> toString = entry => $"[{entry.networkInterfaceIndex}] {entry.networkInterface.Description} ({entry.physicalAddressStr}) ({entry.speedStr}) ({entry.networkInterface.OperationalStatus})";
	}

	public class wNetworkInterface : List<wNetworkInterfaceEntry>
	{
		[DllImport("iphlpapi.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern void FreeMibTable(IntPtr memory);

		[DllImport("iphlpapi.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern uint GetIpNetTable2(AddressFamily family, out IntPtr table);

		public enum NL_NEIGHBOR_STATE
		{
			NlnsUnreachable,
			NlnsIncomplete,
			NlnsProbe,
			NlnsDelay,
			NlnsStale,
			NlnsReachable,
			NlnsPermanent,
			NlnsMaximum
		}

		/// <summary>
		/// Win32 sockaddr_in layout, 16 bytes: family, port, address, then 8 padding bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SOCKADDR_IN
		{
			public short sin_family;
			public ushort sin_port;
			public IN_ADDR sin_addr;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
			public byte[] sin_zero;

			public override string ToString()
			{
				return new IPAddress(sin_addr.Byte).ToString();
			}
		}

		/// <summary>
		/// Win32 sockaddr_in6 layout, 28 bytes, which is why MIB_IPNET_ROW2.Address reserves 28
		/// bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SOCKADDR_IN6
		{
			public short sin6_family;
			public ushort sin6_port;
			public uint sin6_flowinfo;
			public IN6_ADDR sin6_addr;
			public uint sin6_scope_id;

			public override string ToString()
			{
				return new IPAddress(sin6_addr.Byte).ToString();
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct IN6_ADDR
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)]
			public byte[] Byte;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct IN_ADDR
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
			public byte[] Byte;
		}

		/// <summary>
		/// filterVirtualMac skips adapters whose MAC wCommon.isVirtualMac flags. An addressFamily
		/// other than Unspecified restricts the neighbor rows and every address list to that
		/// family. filterNotPreferred keeps only unicast addresses in the Preferred
		/// duplicate-detection state.
		/// </summary>
		public static wNetworkInterface get(bool filterVirtualMac = false, AddressFamily addressFamily = AddressFamily.Unspecified, bool filterNotPreferred = false)
		{
			var networkInterfaces = new wNetworkInterface();

			// get ARP table
			var mibIpNetRows = new List<MIB_IPNET_ROW2>();
			try
			{
				IntPtr table;
				// Zero is success. The system allocates the table, and it is released with
				// FreeMibTable.
				if(GetIpNetTable2(AddressFamily.Unspecified, out table) == 0)
				{
					try
					{
						// Drops unreachable rows and rows without a hardware address, then rows of
						// the wrong family and rows whose MAC bytes are all 0x00 or all 0xFF.
						mibIpNetRows = MIB_IPNET_TABLE2.get(table).Table
							.Where(i => i.State != NL_NEIGHBOR_STATE.NlnsUnreachable && i.PhysicalAddressLength > 0)
							.Where(i =>
							{
								if(addressFamily != AddressFamily.Unspecified && i.addressFamily != addressFamily)
								{
									return false;
								}

								if(i.PhysicalAddress.Take((int)i.PhysicalAddressLength).All(j => j == 0))
								{
									return false;
								}

								if(i.PhysicalAddress.Take((int)i.PhysicalAddressLength).All(j => j == 0xFF))
								{
									return false;
								}

								return true;
							})
							.ToList();
					}
					catch
					{
					}

					// Runs even if copying the rows threw, since the inner catch precedes it.
					FreeMibTable(table);
				}
			}
			catch
			{
			}

			// get network interfaces
			try
			{
				foreach(var i in NetworkInterface.GetAllNetworkInterfaces())
				{
					var physicalAddress = i.GetPhysicalAddress();
					if(physicalAddress == null)
					{
						continue;
					}

					if(filterVirtualMac && wCommon.isVirtualMac(physicalAddress.GetAddressBytes()))
					{
						continue;
					}

					var entry = new wNetworkInterfaceEntry();
					entry.networkInterface = i;
					entry.physicalAddress = physicalAddress;
					entry.ipProperties = i.GetIPProperties();
					try
					{
						// Throws for adapters without IPv4, leaving the index null.
						entry.networkInterfaceIndex = (uint)entry.ipProperties.GetIPv4Properties().Index;
					}
					catch
					{
					}

					entry.mibIpNetRows = mibIpNetRows.Where(row => row.InterfaceIndex == entry.networkInterfaceIndex).ToList();

					entry.unicastIps = new List<UnicastIPAddressInformation>();
					foreach(var j in entry.ipProperties.UnicastAddresses)
					{
						if(addressFamily != AddressFamily.Unspecified && j.Address.AddressFamily != addressFamily)
						{
							continue;
						}

						try
						{
							// If reading the detection state throws, the address is kept.
							if(filterNotPreferred && j.DuplicateAddressDetectionState != DuplicateAddressDetectionState.Preferred)
							{
								continue;
							}
						}
						catch
						{
						}

						entry.unicastIps.Add(j);
					}

					entry.gatewayIps = new List<GatewayIPAddressInformation>();
					foreach(var j in entry.ipProperties.GatewayAddresses)
					{
						if(addressFamily != AddressFamily.Unspecified && j.Address.AddressFamily != addressFamily)
						{
							continue;
						}

						entry.gatewayIps.Add(j);
					}

					entry.nameServers = new List<IPAddress>();
					foreach(var j in entry.ipProperties.DnsAddresses)
					{
						if(addressFamily != AddressFamily.Unspecified && j.AddressFamily != addressFamily)
						{
							continue;
						}

						entry.nameServers.Add(j);
					}

					networkInterfaces.Add(entry);
				}
			}
			catch
			{
			}

			return networkInterfaces;
		}


		/// <summary>
		/// Managed copy of the Win32 neighbor row. Address holds a socket address union, read as
		/// IPv4 or IPv6 through address4 and address6; PhysicalAddressLength tells how many
		/// PhysicalAddress bytes are valid.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct MIB_IPNET_ROW2
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=28)]
			public byte[] Address;

			public uint InterfaceIndex;
			public ulong InterfaceLuid;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=32)]
			public byte[] PhysicalAddress;

			public uint PhysicalAddressLength;
			public NL_NEIGHBOR_STATE State;

			public byte Flags;

			public uint LastReachable;

			public SOCKADDR_IN address4
			{
				// Copies the first 16 bytes of Address into temporary unmanaged memory and
				// marshals them as SOCKADDR_IN; address6 does the same with 28 bytes.
				get
				{
					var sockAddr = new SOCKADDR_IN();
					var size = Marshal.SizeOf(sockAddr);
					var ptr = Marshal.AllocHGlobal(size);
					Marshal.Copy(Address, 0, ptr, size);
					sockAddr = (SOCKADDR_IN)Marshal.PtrToStructure(ptr, sockAddr.GetType());
					Marshal.FreeHGlobal(ptr);

					return sockAddr;
				}
			}

			public SOCKADDR_IN6 address6
			{
				get
				{
					var sockAddr = new SOCKADDR_IN6();
					var size = Marshal.SizeOf(sockAddr);
					var ptr = Marshal.AllocHGlobal(size);
					Marshal.Copy(Address, 0, ptr, size);
					sockAddr = (SOCKADDR_IN6)Marshal.PtrToStructure(ptr, sockAddr.GetType());
					Marshal.FreeHGlobal(ptr);

					return sockAddr;
				}
			}

			public AddressFamily addressFamily
			{
				// The family field sits at offset 0 in both layouts, so reading it through
				// address4 also works for IPv6 rows.
				get { return (AddressFamily)address4.sin_family; }
			}

			public override string ToString()
			{
				switch(addressFamily)
				{
					case AddressFamily.InterNetwork:
						return $"{address4} -> {(PhysicalAddress?.Take((int)PhysicalAddressLength)).arrayConcatenate("-", p => $"{p:X2}")}";

					case AddressFamily.InterNetworkV6:
						return $"{address6} -> {(PhysicalAddress?.Take((int)PhysicalAddressLength)).arrayConcatenate("-", p => $"{p:X2}")}";

					default:
						return "?";
				}
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct MIB_IPNET_TABLE2
		{
			public uint NumEntries;

			public MIB_IPNET_ROW2[] Table;

			public static MIB_IPNET_TABLE2 get(IntPtr table)
			{
				// NumEntries is the first field of the native buffer; each row is then read at a
				// fixed stride of the marshaled row size.
				var mibIpNetTable2 = new MIB_IPNET_TABLE2
				{
					NumEntries = (uint)Marshal.PtrToStructure(table, typeof(uint)),
				};
				mibIpNetTable2.Table = new MIB_IPNET_ROW2[mibIpNetTable2.NumEntries];

				var structSize = Marshal.SizeOf(typeof(MIB_IPNET_ROW2));
				for(int i = 0; i < mibIpNetTable2.NumEntries; i++)
				{
					// Rows start 8 bytes after the table start, in 32-bit and 64-bit processes alike,
					// since the count field is padded to the rows' 8-byte alignment (InterfaceLuid).
					mibIpNetTable2.Table[i] = (MIB_IPNET_ROW2)Marshal.PtrToStructure(new IntPtr(table.ToInt64() + 8 + (i * structSize)), typeof(MIB_IPNET_ROW2));
				}

				return mibIpNetTable2;
			}
		}
	}
}
