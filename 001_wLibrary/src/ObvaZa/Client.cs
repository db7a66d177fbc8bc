using System;
using System.Collections.Generic;
using System.Linq;
using wLibrary;

namespace ObvaZa
{
	/// <summary>
	/// One client PC of a store, as the management server sends it. What happens to the client
	/// while it runs lives in Live, kept per store and number, so it outlives a store reload.
	/// </summary>
	public class Client
	{
		/// <summary>
		/// Live state of a client. The native module sends a list of these as JSON; the kept one of
		/// each client is found with get.
		/// </summary>
		public class Live
		{
			static Dictionary<(string, int), Live> map = new Dictionary<(string, int), Live>();

			/// <summary>
			/// The kept live state of a client number in a store, made on first use. A null store
			/// id (no store yet) has its own set.
			/// </summary>
			public static Live get(string storeId, int number)
			{
				lock (map)
				{
					if (!map.TryGetValue((storeId ?? "", number), out Live live))
						map[(storeId ?? "", number)] = live = new Live() { number = number };
					return live;
				}
			}

			public int number { get; set; }
			/// <summary>
			/// Drawn anew by the client each time its session starts.
			/// </summary>
			public int randomKey { get; set; }

			public long diskReadBytes { get; set; }
			public long diskWriteBytes { get; set; }
			public long diskReadSpeed { get; set; }
			public long diskWriteSpeed { get; set; }
			public string hostName { get; set; }
			public bool isInDiskFileDirectory { get; set; }
			public string nicVendorId { get; set; }
			public string nicDeviceId { get; set; }
			public string syravanBf { get; set; }
			public string syravanNf { get; set; }
			public string syravanS { get; set; }
			public long pxeElapsed { get; set; }
			public long pxeReadBytes { get; set; }
			public long pxeWriteBytes { get; set; }
			public long ramWritebackSizeUsed { get; set; }
			/// <summary>
			/// Milliseconds since the module last heard from the client; negative when never.
			/// </summary>
			public long? signalElapsed { get; set; }
			public string systemArchitecture { get; set; }
			public long writebackSize { get; set; }

			/// <summary>
			/// Timer milliseconds (wCommon.getTimerMsLong): start of the current online spell, and
			/// the last signal seen through the module and through the link.
			/// </summary>
			public long? firstOnlineTime { get; set; }
			public long? lastOnlineTimeFromModule { get; set; }
			public long? lastOnlineTimeFromWmsc { get; set; }
			public bool isOnlineFromModule { get; set; }
			public bool isOnlineFromWmsc { get; set; }

			public bool isOnline => this.isOnlineFromModule || this.isOnlineFromWmsc;

			/// <summary>
			/// A new session starts counting from zero, and its online spell starts anew.
			/// </summary>
			public void clearStatistics()
			{
				this.diskReadBytes = this.diskWriteBytes = this.diskReadSpeed = this.diskWriteSpeed = 0;
				this.pxeElapsed = this.pxeReadBytes = this.pxeWriteBytes = 0;
				this.ramWritebackSizeUsed = this.writebackSize = 0;
				this.firstOnlineTime = null;
			}

			/// <summary>
			/// The module no longer hears the client: no speed, and the next signal starts a new
			/// online spell.
			/// </summary>
			public void onOfflineFromModule()
			{
				this.diskReadSpeed = this.diskWriteSpeed = 0;
				this.firstOnlineTime = null;
				this.lastOnlineTimeFromModule = null;
			}

			public void onOfflineFromWmsc()
			{
				this.lastOnlineTimeFromWmsc = null;
			}
		}

		/// <summary>
		/// Set by Store.validate.
		/// </summary>
		internal Store store;

		/// <summary>
		/// Six bytes in hex, with or without separators, e.g. "00-11-22-AA-BB-CC".
		/// </summary>
		public string mac { get; set; }
		public int number { get; set; }
		public string name { get; set; }
		public string groupName { get; set; }
		public bool isDisabled { get; set; }
		public bool isHostNameDisabled { get; set; }
		public bool isPermanent { get; set; }
		public string _primaryServerId { get; set; }

		public string addressIp { get; set; }
		public string netmaskIp { get; set; }
		public string gatewayIp { get; set; }
		public string dnsIp1 { get; set; }
		public string dnsIp2 { get; set; }

		public string autoRunCommand { get; set; }
		public bool autoWol { get; set; }
		public int bootOption { get; set; }
		public ConnectionType connectionType { get; set; }
		public int pxeType { get; set; }
		public int powerSavingMode { get; set; }
		public List<DiskSetting> diskSettings { get; set; }
		public double personalDiskSizeGB { get; set; }

		public int debuggerType { get; set; }
		public string debugNetBusParams { get; set; }
		public string debugNetHostIp { get; set; }
		public int debugNetPort { get; set; }
		public string debugNetKey { get; set; }
		public int debugSerialComPort { get; set; }
		public string debugUsbTargetName { get; set; }
		public string debugUsbBusParams { get; set; }

		public bool driverIntelPep { get; set; }
		public int gpuGSync { get; set; }
		public int gpuPhysxProcessor { get; set; }
		public int gpuPreferredPState { get; set; }
		public int gpuQualityEnhancements { get; set; }
		public int gpuScalingMode { get; set; }
		public int gpuScalingTarget { get; set; }
		public int gpuVerticalSync { get; set; }

		public int monitor1Width { get; set; }
		public int monitor1Height { get; set; }
		public int monitor1Frequency { get; set; }
		public int monitor1Scale { get; set; }
		public int monitor2Width { get; set; }
		public int monitor2Height { get; set; }
		public int monitor2Frequency { get; set; }
		public int monitor2Scale { get; set; }

		/// <summary>
		/// Set by the link: the client's connection and its network link speed in bit/s (0 when
		/// unknown). isMe marks this PC in a client list a client program receives.
		/// </summary>
		public wWmscId socketId;
		public long linkSpeed;
		public bool isMe;

		public Live live => Live.get(this.store?._id, this.number);

		/// <summary>
		/// Null unless mac holds exactly 12 hex digits.
		/// </summary>
		public byte[] macBytes
		{
			get
			{
				var hex = new string((this.mac ?? "").Where(Uri.IsHexDigit).ToArray());
				if (hex.Length != 12)
					return null;
				return wCommon.hexStringToBytes(hex);
			}
		}
		/// <summary>
		/// The six MAC bytes read as one big-endian number, e.g. 00-11-22-AA-BB-CC gives
		/// 0x001122AABBCC; 0 for an invalid mac.
		/// </summary>
		public ulong macNum => this.macBytes?.Aggregate(0UL, (n, b) => (n << 8) | b) ?? 0;
	}
}
