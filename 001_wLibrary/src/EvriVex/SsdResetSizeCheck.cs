/*
 * Checks in the background whether free space on App.diskFilesDrive is below
 * App.clientSsdResetSize and shows or hides RebootWindow to match. refresh returns false without
 * starting a check while one is still running.
 */
using System.IO;
using System.Threading.Tasks;

namespace EvriVex
{
    public class SsdResetSizeCheck
    {
        public static bool isRefreshing = false;

        public static bool refresh()
        {
            if (isRefreshing) return false;
            isRefreshing = true;
            Task.Run(() =>
            {
                try
                {
                    ulong? clientSsdResetSize = App.clientSsdResetSize;
                    char? diskFilesDrive = App.diskFilesDrive;

                    // A null or zero reset size, or no drive, hides the window. For example, a 10
                    // GB limit with 8 GB free shows it.
                    if (clientSsdResetSize > 0 && diskFilesDrive.HasValue && (ulong)new DriveInfo(string.Format(@"{0}:\", diskFilesDrive)).AvailableFreeSpace < clientSsdResetSize)
                    {
                        RebootWindow.show();
                    }
                    else
                    {
                        RebootWindow.hide();
                    }
                }
                catch
                {
                }
                finally
                {
                    isRefreshing = false;
                }
            });
            return true;
        }
    }
}
