/*
 * Keeps one UDP socket per local unicast address and sends datagrams through them, including
 * Wake-on-LAN broadcasts. Each pass of run enumerates the interfaces, opens a BroadcastSocket for
 * each new matching address and closes the sockets of addresses that have vanished. The map keyed
 * by address is the state shared by that pass, the send methods and each socket's close callback.
 * sendTo picks sockets by destination, and each socket forwards received or sent datagrams to the
 * overridable onReceivedFrom and onSentTo hooks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace wLibrary {
	public class wSocketBroadcaster : wThread {
		/// <summary>
		/// Keyed by the unicast address a socket is bound to; run and BroadcastSocket.onClosed
		/// write it while the send methods read it, hence the concurrent dictionary.
		/// </summary>
		private ConcurrentDictionary<IPAddress, BroadcastSocket> broadcastSocketMap = new ConcurrentDictionary<IPAddress, BroadcastSocket>();

		private IPEndPoint localIpEndPoint;
		private int receiveFromCount;
		private int bufferSize;
		public uint runCount;
		// Where sendWakeOnLan sends the magic packet; the limited broadcast reaches the local segments.
		public IPEndPoint wakeOnLanIpEndPoint = new IPEndPoint(IPAddress.Broadcast, 9);

		public void forEachSocket(Action<BroadcastSocket> action) {
			foreach (var broadcastSocket in this.broadcastSocketMap.Values) {
				action(broadcastSocket);
			}
		}

		/// <summary>
		/// IPAddress.Any makes every qualifying address of its family a candidate; receiveFromCount
		/// and bufferSize go to each socket's beginReceiveFrom.
		/// </summary>
		public void start(int port = 0, int receiveFromCount = 4, int bufferSize = 65536) {
			this.start(new IPEndPoint(IPAddress.Any, port), receiveFromCount, bufferSize);
		}

		/// <summary>
		/// run reads these fields, so they are set before the base start is called; runCount
		/// restarts at zero and rises by one after each completed scan.
		/// </summary>
		public void start(IPEndPoint localIpEndPoint, int receiveFromCount = 4, int bufferSize = 65536) {
			this.localIpEndPoint = localIpEndPoint;
			this.receiveFromCount = receiveFromCount;
			this.bufferSize = bufferSize;
			this.runCount = 0;
			this.start($"wSocketBroadcaster {localIpEndPoint}", true);
		}

		/// <summary>
		/// After the base stop, closes sockets until the map is empty or every remaining entry
		/// holds a null socket, yielding or sleeping 1 ms between rounds; onClosed removes entries
		/// as their sockets close.
		/// </summary>
		public void stop() {
			this.stop(true);

			while (true) {
				foreach (var broadcastSocket in this.broadcastSocketMap.Values) {
					broadcastSocket.close(true);
				}

				if (this.broadcastSocketMap.IsEmpty) {
					break;
				}

				if (this.broadcastSocketMap.All(i => i.Value.socket == null)) {
					break;
				}

				if (!Thread.Yield()) {
					Thread.Sleep(1);
				}
			}

			// Entries still holding a closed socket are dropped, so a later start begins with an
			// empty map.
			this.broadcastSocketMap.Clear();
		}

		public void sendTo(IPEndPoint localIpEndPoint, IPEndPoint remoteIpEndPoint, byte[] buffer, int offset = 0, int length = -1) {
			// With no local endpoint the socket is chosen from the destination: a limited
			// broadcast goes out on every socket, an address inside some socket's subnet on the
			// first such socket, and any other address on one socket that has a gateway.
			if (localIpEndPoint == null) {
				if (remoteIpEndPoint.Address.Equals(IPAddress.Broadcast)) {
					foreach (BroadcastSocket broadcastSocket in this.broadcastSocketMap.Values) {
						broadcastSocket.beginSendTo(remoteIpEndPoint, buffer, offset, length, null);
					}
				} else {
					foreach (BroadcastSocket broadcastSocket in this.broadcastSocketMap.Values) {
						if (broadcastSocket.isLocal(remoteIpEndPoint.Address)) {
							broadcastSocket.beginSendTo(remoteIpEndPoint, buffer, offset, length, null);
							return;
						}
					}

					// load balancing
					Random random = new Random();

					this.broadcastSocketMap.Values.OrderBy(i => random.Next()).FirstOrDefault(i => i.hasGateway)?.beginSendTo(remoteIpEndPoint, buffer, offset, length, null);
				}
			} else {
				// An explicit local endpoint must equal a socket's bound endpoint, address and
				// port alike; with no match nothing is sent.
				foreach (BroadcastSocket broadcastSocket in this.broadcastSocketMap.Values) {
					if (broadcastSocket.localIpEndPoint.Equals(localIpEndPoint)) {
						broadcastSocket.beginSendTo(remoteIpEndPoint, buffer, offset, length, null);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Builds the standard magic packet, six 0xFF bytes followed by the 6-byte MAC repeated 16
		/// times for 102 bytes, and broadcasts it on every socket. False means a null or
		/// wrong-length MAC or an empty map; true only means the sends were started.
		/// </summary>
		public bool sendWakeOnLan(byte[] macBytes) {
			if (macBytes?.Length != 6) {
				return false;
			}

			if (this.broadcastSocketMap.Count == 0) {
				return false;
			}

			byte[] buffer = new byte[6 + 6 * 16];

			for (int i = 0; i < 6; i++) {
				buffer[i] = 0xff;
			}
			for (int copy = 0; copy < 16; copy++) {
				Array.Copy(macBytes, 0, buffer, 6 + copy * 6, 6);
			}

			this.sendTo(null, this.wakeOnLanIpEndPoint, buffer);
			return true;
		}

		/// <summary>
		/// Every known address starts as a removal candidate, and each one still found on an up or
		/// loopback interface is struck off, so only addresses gone since the last pass are closed
		/// afterwards.
		/// </summary>
		protected override bool run() {
			var removedAddressSet = new HashSet<IPAddress>(this.broadcastSocketMap.Keys);

			try {
				NetworkInterface[] networkInterfaceList = NetworkInterface.GetAllNetworkInterfaces();

				foreach (NetworkInterface networkInterface in networkInterfaceList) {
					// Mono reports the loopback interface, which Windows reports Up, as Unknown.
					if (networkInterface.OperationalStatus != OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback) {
						continue;
					}

					IPInterfaceProperties ipInterfaceProperties = networkInterface.GetIPProperties();
					foreach (UnicastIPAddressInformation unicastAddress in ipInterfaceProperties.UnicastAddresses) {
						// Only addresses of the listening endpoint's family are used, so an IPv4
						// endpoint never opens IPv6 sockets.
						if (unicastAddress.Address.AddressFamily != this.localIpEndPoint.AddressFamily) {
							continue;
						}

						if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork && (wCommon.ipAddressToIpUInt(unicastAddress.Address) & 0xffff_0000) == 0xa9fe_0000) {
							continue;
						}

						if (this.localIpEndPoint.Address.Equals(IPAddress.Any) || this.localIpEndPoint.Address.Equals(unicastAddress.Address)) {
							removedAddressSet.Remove(unicastAddress.Address);

							// A live socket for the address is kept as is; an entry whose socket
							// is already null is replaced by a fresh one.
							if (this.broadcastSocketMap.TryGetValue(unicastAddress.Address, out var broadcastSocket)) {
								if (broadcastSocket.socket != null) {
									continue;
								}

								this.broadcastSocketMap.TryRemove(unicastAddress.Address, out broadcastSocket);
							}

							// Interface data is captured when the socket is created, so gateway or
							// mask changes on an address whose socket stays live are not picked
							// up.
							broadcastSocket = new BroadcastSocket {
								hasGateway = ipInterfaceProperties.GatewayAddresses.Any(i => i.Address.AddressFamily == this.localIpEndPoint.AddressFamily),

								gatewayIpAddressSet = new HashSet<string>(ipInterfaceProperties.GatewayAddresses.Select(ip => ip.Address.ToString())),

								networkInterface = networkInterface,
								physicalAddress = networkInterface.GetPhysicalAddress()?.GetAddressBytes(),
								subnetMask = unicastAddress.IPv4Mask,
								socketBroadcaster = this,
								unicastAddress = unicastAddress.Address,
							};

							this.broadcastSocketMap[unicastAddress.Address] = broadcastSocket;

							broadcastSocket.beginReceiveFrom(new IPEndPoint(unicastAddress.Address, this.localIpEndPoint.Port), this.receiveFromCount, this.bufferSize);
						}
					}
				}
			} catch {
				// A scan cut short leaves unvisited addresses in the set; their sockets are kept.
				removedAddressSet.Clear();
			}

			// Each entry is removed before its socket is closed, so sendTo stops choosing the
			// socket while it shuts down.
			foreach (IPAddress removedAddress in removedAddressSet) {
				if (this.broadcastSocketMap.TryRemove(removedAddress, out var broadcastSocket)) {
					broadcastSocket.close(true);
				}
			}

			this.runCount++;

			this.waitEvent(true, 2000);

			return true;
		}

		/// <summary>
		/// Called by each BroadcastSocket with itself and the received datagram; empty here, so
		/// nothing is handled unless a subclass overrides it.
		/// </summary>
		protected virtual void onReceivedFrom(BroadcastSocket broadcastSocket, wSocket.UdpContext udpContext) {
		}

		protected virtual void onSentTo(BroadcastSocket broadcastSocket, wSocket.UdpContext udpContext) {
		}

		/// <summary>
		/// One socket per local unicast address; it carries that address's interface data for
		/// sendTo's routing and forwards its callbacks to the owning broadcaster.
		/// </summary>
		public class BroadcastSocket : wSocket {
			public HashSet<string> gatewayIpAddressSet = new HashSet<string>();
			public bool hasGateway;
			public NetworkInterface networkInterface;
			public byte[] physicalAddress;
			public wSocketBroadcaster socketBroadcaster;
			public IPAddress subnetMask;
			public IPAddress unicastAddress;

			/// <summary>
			/// ANDs the address and mask byte by byte; null when their families or byte lengths
			/// differ.
			/// </summary>
			private static IPAddress getNetworkAddress(IPAddress address, IPAddress subnetMask) {
				if (address.AddressFamily != subnetMask.AddressFamily) {
					return null;
				}

				byte[] addressBytes = address.GetAddressBytes();
				byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

				if (addressBytes.Length != subnetMaskBytes.Length) {
					return null;
				}

				byte[] networkAddress = new byte[addressBytes.Length];
				for (int i = 0; i < networkAddress.Length; i++) {
					networkAddress[i] = (byte)(addressBytes[i] & subnetMaskBytes[i]);
				}

				return new IPAddress(networkAddress);
			}

			public static bool isInSameSubnet(IPAddress address1, IPAddress address2, IPAddress subnetMask) {
				IPAddress network1 = getNetworkAddress(address1, subnetMask);

				if (network1 == null) {
					return false;
				}

				IPAddress network2 = getNetworkAddress(address2, subnetMask);

				if (network2 == null) {
					return false;
				}

				return network1.Equals(network2);
			}

			public bool isLocal(IPAddress ip) {
				return ip.AddressFamily == this.unicastAddress.AddressFamily && isInSameSubnet(ip, this.unicastAddress, this.subnetMask);
			}

			public override string ToString() {
				return $"{this.networkInterface?.Description} ({this.unicastAddress})";
			}

			protected override void onClosed() {
				// Only this socket's own entry goes; a replacement stored under the address stays.
				((ICollection<KeyValuePair<IPAddress, BroadcastSocket>>)this.socketBroadcaster.broadcastSocketMap).Remove(new KeyValuePair<IPAddress, BroadcastSocket>(this.unicastAddress, this));
			}

			protected override void onReceivedFrom(UdpContext udpContext) {
				this.socketBroadcaster.onReceivedFrom(this, udpContext);
			}

			protected override void onSentTo(UdpContext udpContext) {
				this.socketBroadcaster.onSentTo(this, udpContext);
			}
		}
	}
}
