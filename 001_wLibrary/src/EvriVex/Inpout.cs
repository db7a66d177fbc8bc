/*
 * Removes the inpoutx64 driver on a background task. It stops the service, sets it to Disabled,
 * then deletes the driver file; if the delete throws, it restarts the system. run returns false
 * while an earlier task is still running. It returns true once a new task starts, which says
 * nothing about whether removal succeeded.
 */
using System.IO;
using System.Threading.Tasks;
using wLibrary;

namespace EvriVex
{
    // Intel Serial IO GPIO Driverの強制アップデートにより直接アップデートに失敗するためinpoutx64.sysをアンインストールする
    public class Inpout
    {
        public static bool isRunning = false;
        public static bool run()
        {
            if (isRunning)
            {
                return false;
            }

            isRunning = true;
            Task.Run(() =>
            {
                // サービスが存在するかつ、RUNNINGならば削除する
                // After the restart below, the disabled service is stopped and its driver file is deleted then.
                var state = wService.getState("inpoutx64");
                // Acts only when the service is running, or stopped with the driver file still
                // present; any other state ends the task without changes.
                if (state == wService.ServiceState.Running || (state == wService.ServiceState.Stopped && File.Exists(@"C:\\Windows\\System32\\Drivers\\inpoutx64.sys")))
                {
                    // A failed stop is only logged; disabling is still attempted.
                    int win32Error = wService.stop("inpoutx64", true);
                    if (win32Error != 0)
                    {
                        wLogger.log($"Failed to stop 'inpoutx64' service. (0x{win32Error:X8})");
                    }
                    else
                    {
                        wLogger.log($"'inpoutx64' service is stopped.");
                    }

                    // File deletion is tried only when disabling succeeds; if disabling fails,
                    // nothing is deleted and no restart happens.
                    win32Error = wService.setServiceStartType("inpoutx64", wService.ServiceStartType.Disabled);
                    if (win32Error != 0)
                    {
                        wLogger.log($"Failed to disable 'inpoutx64' service. (0x{win32Error:X8})");
                    }
                    else
                    {
                        wLogger.log($"'inpoutx64' service is disabled.");

                        // サービスの無効化に成功したらファイルを削除し、削除できなければシステムを再起動する(再起動すればロックが外れているはず)
                        try
                        {
                            File.Delete(@"C:\\Windows\\System32\\Drivers\\inpoutx64.sys");
                            wLogger.log($"'inpoutx64.sys' driver file is deleted.");
                        }
                        catch
                        {
                            wLogger.log($"Failed to delete 'inpoutx64.sys' file. Restarting...");
                            App.restart();
                        }
                    }
                }

                // Reached after every path that returns, which lets a later run() start a new
                // task.
                isRunning = false;
            });

            return true;
        }
    }
}
