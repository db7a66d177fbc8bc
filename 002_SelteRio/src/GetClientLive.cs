/*
 * Pulls per-client live data from the native module as JSON and merges it into each stored
 * Client.Live. It then recomputes every client's online state from two sources, the module signal
 * and the wmsc server. When either state changes, it publishes a compact snapshot as shared data.
 * refresh runs on a background task behind the isRefreshing flag.
 */
using wLibrary;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ObvaZa;

namespace SelteRio
{
	public class GetClientLive
	{
		public static bool isRefreshing;
		/// <summary>
		/// Returns false if a refresh is still running; otherwise it starts one and returns true.
		/// </summary>
		public static bool refresh()
		{
			if (isRefreshing) return false;
			isRefreshing = true;
			Task.Run(() =>
			{
				try
				{
					var now = wCommon.getTimerMsLong();
					// Import.getClientLive returns a UTF-16 string pointer holding a JSON array of
					// Client.Live.
					var liveJson = Marshal.PtrToStringUni(Import.getClientLive());
					List<Client.Live>? lives = null;
					// An empty string or JSON that won't parse leaves lives null. The merge is
					// skipped, but the online states below are still recomputed.
					if (liveJson.Length > 0)
					{
						try
						{
							lives = JsonConvert.DeserializeObject<List<Client.Live>>(liveJson);
						}
						catch { }
					}
					if (lives != null)
					{
						foreach (var live in lives)
						{
							var clientLive = Client.Live.get(App.store?._id, live.number);
							// A new randomKey from the module marks a fresh session for that
							// client, so the old statistics are cleared before the new counters
							// are copied.
							if (clientLive.randomKey != live.randomKey)
							{
								clientLive.randomKey = live.randomKey;
								clientLive.clearStatistics();
							}
							// Empty syravan arrays are stored as null. A null hostName keeps the
							// previous value.
							clientLive.diskReadBytes = live.diskReadBytes; clientLive.diskWriteBytes = live.diskWriteBytes; clientLive.diskReadSpeed = live.diskReadSpeed; clientLive.diskWriteSpeed = live.diskWriteSpeed; if (live.hostName != null) clientLive.hostName = live.hostName; clientLive.isInDiskFileDirectory = live.isInDiskFileDirectory; clientLive.nicVendorId = live.nicVendorId; clientLive.nicDeviceId = live.nicDeviceId; clientLive.syravanBf = live.syravanBf?.Length > 0 ? live.syravanBf : null; clientLive.syravanNf = live.syravanNf?.Length > 0 ? live.syravanNf : null; clientLive.syravanS = live.syravanS?.Length > 0 ? live.syravanS : null; clientLive.pxeElapsed = live.pxeElapsed; clientLive.pxeReadBytes = live.pxeReadBytes; clientLive.pxeWriteBytes = live.pxeWriteBytes; clientLive.ramWritebackSizeUsed = live.ramWritebackSizeUsed;
							// signalElapsed is nullable, and a null value makes this test false,
							// so the last online time is left as it was.
							if (live.signalElapsed >= 0)
							{
								// The age is turned into an absolute time on this process's timer.
								// For example, now 50000 with signalElapsed 300 gives 49700.
								// firstOnlineTime is set only once.
								var lastOnlineTime = now - live.signalElapsed.Value;
								if (clientLive.firstOnlineTime == null) clientLive.firstOnlineTime = lastOnlineTime;
								clientLive.lastOnlineTimeFromModule = lastOnlineTime;
							}
							clientLive.systemArchitecture = live.systemArchitecture;
							clientLive.writebackSize = live.writebackSize;
						}
					}
					var clients = App.store?.clients;
					if (clients != null)
					{
						var updateNeeded = false;
						foreach (var client in clients)
						{
							var lastOnlineTimeFromModule = client.live.lastOnlineTimeFromModule;
							var lastOnlineTimeFromWmsc = client.live.lastOnlineTimeFromWmsc;
							// A client counts as online when its last signal is under 2500 sdStream old.
							// Up to 1000 sdStream in the future is tolerated to absorb timer skew
							// between sources.
							var isOnlineFromModule = lastOnlineTimeFromModule != null && now - lastOnlineTimeFromModule >= -1000 && now - lastOnlineTimeFromModule < 2500;
							// Same window for the wmsc source. With now 10000, a last time of 7600
							// gives 2400 and counts as online. A last time of 7500 gives 2500 and
							// counts as offline. A last time of 11000 gives -1000 and still counts
							// as online.
							var isOnlineFromWmsc = lastOnlineTimeFromWmsc != null && now - lastOnlineTimeFromWmsc >= -1000 && now - lastOnlineTimeFromWmsc < 2500;
							// Shared data is republished only when some client's online state
							// actually flipped.
							if (client.live.isOnlineFromModule != isOnlineFromModule || client.live.isOnlineFromWmsc != isOnlineFromWmsc) updateNeeded = true;
							client.live.isOnlineFromModule = isOnlineFromModule;
							if (!isOnlineFromModule) client.live.onOfflineFromModule();
							client.live.isOnlineFromWmsc = isOnlineFromWmsc;
							if (!isOnlineFromWmsc) client.live.onOfflineFromWmsc();
							// Any client that is online by either source has its writeback files
							// entry removed.
							if (client.live.isOnline) WritebackFiles.remove(client.number);
							// Setting 1 reboots clients reachable through wmsc whose link speed is
							// above 0 and at most 100_000_000. A speed of 100_000_000 triggers a
							// reboot, while 0 and 1_000_000_000 do not. This is checked again on
							// every refresh.
							if (isOnlineFromWmsc) switch (App.store.linkSpeedAutoReboot)
								{
									case 1: // 100mbps
										{
											var linkSpeed = client.linkSpeed;
											if (linkSpeed > 0 && linkSpeed <= 100_000_000)
											{
												Import.writeLog(string.Format("Client #{0} auto reboot. (100 mbps)", client.number));
												App.wmscServer?.sendRebootRequest(new List<wWmscId>() { client.socketId }, 2); // auto reboot.
												ControllerThread.setClientRebootPending(client.number, 2);
											}
										}
										break;
								}
						}
						if (updateNeeded) setSharedDataForClientLive();
					}
				}
				catch (Exception ex)
				{
					Import.writeLog(string.Format("Failed to get client live data!{0}0x{1:X8} {2}: {3}{4}{5}", Environment.NewLine, ex.HResult, ex.GetType(), ex.Message, Environment.NewLine, ex.StackTrace));
				}
				finally { isRefreshing = false; }
			});
			return true;
		}
		/// <summary>
		/// Publishes a "ClientLive" blob: an int count, then for each client two bools (module,
		/// wmsc) and its number. It then lets the local server process that blob. When there is no
		/// client list, the shared data is set to null.
		/// </summary>
		public static void setSharedDataForClientLive()
		{
			var clients = App.store?.clients;
			if (clients == null)
			{
				App.wmscServer?.setSharedData("ClientLive", null);
				return;
			}
			using (var sdStream = new wStream())
			{
				sdStream.writeInt(clients.Count);
				foreach (var client in clients)
				{
					sdStream.writeBool(client.live.isOnlineFromModule);
					sdStream.writeBool(client.live.isOnlineFromWmsc);
					sdStream.writeInt(client.live.number);
				}
				App.wmscServer?.setSharedData("ClientLive", sdStream.getBytes());
				var server = App.serverGet(App.setting._serverId);
				App.wmscServer?.onReceivedSharedDataClientLive(server);
			}
		}
	}
}
