/*
 * Reloads memory, network adapter and IPv4 network interface information into App fields on a
 * background task. The isRefreshing flag keeps runs from overlapping.
 */
using System.Threading.Tasks;
using wLibrary;
using System.Net.Sockets;
using ObvaZa;

namespace SelteRio
{
	public class GetDevices
	{
		public static bool isRefreshing;
		public static bool refresh()
		{
			if (isRefreshing) return false;
			isRefreshing = true;
			Task.Run(() =>
			{
				App.memory = Memory.get();
				var networkAdapters = NetworkAdapter.get();
				// A null adapter result keeps the previous list instead of clearing it.
				if (networkAdapters != null) App.networkAdapters = networkAdapters;
				App.networkInterface = wNetworkInterface.get(false, AddressFamily.InterNetwork, false);
				isRefreshing = false;
			});
			return true;
		}
	}
}
