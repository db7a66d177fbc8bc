/*
 * Downloads this server's store over HTTP. The body is decompressed and decrypted, parsed as JSON
 * and validated, then installed as App.store and handed to the controller, the wmsc server and the
 * native module in that order. Calls are throttled by the "GetInfo" timeout: 5000 while no store
 * is loaded, 600000 afterwards. resetTimer resets that same timeout key.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using wLibrary;
using ObvaZa;

namespace SelteRio
{
	public class GetInfo
	{
		public static bool isGetting;
		public static void get()
		{
			// isGetting stops a second request while one is in flight. It is checked before the
			// timeout, so a skipped call does not consume the timeout.
			if (isGetting) return;
			var serverId = App.setting._serverId;
			if (string.IsNullOrEmpty(serverId)) return;
			if (!Common.isTimedout("GetInfo", App.store == null ? 5000 : 600000)) return; // not timedout yet.
			isGetting = true;
			Task.Run(async () =>
			{
				try
				{
					Import.writeLog("Getting the server setting...");
					var context = await wHttpClient.request("http", App.domainSet, "/Server/StoreGet", null, new wHttpClientContext()
					{
						requestContent = string.Format("version={0}&_id={1}&revision={2}&type=DISK", "63", serverId, App.store?.revision ?? 0),
						requestTimeout = 10000
					});
					if (context.responseStatusCode != HttpStatusCode.OK)
					{
						Import.writeLog(string.Format("Failed to get the server setting. ({0})", context.responseStatusCode));
						return;
					}
					// An empty body returns without logging and leaves the current store in place.
					if (context.responseContentBytes == null || context.responseContentBytes.Length == 0) return;
					var storeBytes = App.encDecHttp.decompressAndDecrypt(context.responseContentBytes, App.encDecPasswordHttp);
					if (storeBytes == null) return;
					var store = JsonConvert.DeserializeObject<ObvaZa.Store>(Encoding.UTF8.GetString(storeBytes));
					if (store == null) return;
					store.validate();
					Import.writeLog(string.Format("Received the server setting. ({0:N0} Bytes)", context.responseContentBytes.Length));
					// The store is replaced before the controller is signalled, so the woken
					// thread sees the new settings.
					App.store = store;
					ControllerThread.setEvent();
					// Only MACs of clients that aren't disabled are passed on.
					App.wmscServer?.setClientMacs(store.clients.Where(i => !i.isDisabled).Select(i => i.macBytes)); // must set client macs before setting setting.
					Import.setSetting(store);
				}
				catch (Exception ex)
				{
					Import.writeLog(ex, "Failed to get the server setting.");
				}
				finally
				{
					// Cleared on every exit path, including the early returns.
					isGetting = false;
				}
			});
		}
		public static void resetTimer()
		{
			Common.resetTimeout("GetInfo");
		}
	}
}
