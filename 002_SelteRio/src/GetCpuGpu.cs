/*
 * refresh always starts a new CPU/GPU performance refresh on a background task and returns true,
 * without checking isRefreshing first.
 */
using System.Threading.Tasks;

namespace SelteRio
{
	public class GetCpuGpu
	{
		public static bool isRefreshing;
		public static bool refresh()
		{
			isRefreshing = true;
			Task.Run(delegate ()
			{
				App.cpuPerf3?.refresh();
				isRefreshing = false;
			});
			return true;
		}
	}
}
