/*
 * Runs the configured autorun command once in the active console session, with at most one attempt
 * per second. A background task does the work, and isRunning turns away new attempts until it
 * finishes. After a successful start, a volatile registry flag is written, so later calls this
 * boot clear the command instead of running it again. isFirstLog makes the full command text
 * appear only in the first log entry.
 */
using System;
using Microsoft.Win32;
using System.ComponentModel;
using System.Threading.Tasks;
using wLibrary;

namespace EvriVex
{
    public class Autorun
    {
        public static bool isRunning = false;
        public static bool isFirstLog = true;

        public static void run()
        {
            if (isRunning)
            {
                return;
            }

            string autoRunCommand = App.autoRunCommand;
            if (string.IsNullOrEmpty(autoRunCommand))
            {
                return;
            }

            uint sessionId = wWts.getActiveConsoleSessionId();
            // uint.MaxValue is taken as no console session; the call returns and a later call
            // tries again.
            if (sessionId == uint.MaxValue)
            {
                return;
            }

            // 1秒に1回動作させる
            if (ObvaZa.Common.isTimedout("Autorun", 1000) == false)
            {
                return;
            }

            // すでにstartした後だった場合は処理を行わない
            bool isDone = false;
            // A missing key, missing value or read error leaves isDone false, so the command is
            // attempted.
            try
            {
                using (var regVol = Registry.LocalMachine.OpenSubKey(@"SYSTEM\_ObvaZa\Volatile"))
                {
                    isDone = (int?)regVol?.GetValue("_autorun") == 1;
                }
            }
            catch
            {
            }


            // 初回と2回目以降でログを切り替える
            if (isFirstLog)
            {
                isFirstLog = false;
                wLogger.log($"Autorun command. (ConsoleSessionId={sessionId}, CurrentSessionId={App.currentSessionId}, UserName={App.currentUserName}, isRun={isDone}){Environment.NewLine}{App.autoRunCommand}");
            }
            else
            {
                // 2回目以降はログを少なくする
                wLogger.log($"Autorun command. (ConsoleSessionId={sessionId}, CurrentSessionId={App.currentSessionId}, UserName={App.currentUserName}, isRun={isDone}) (retry)");
            }


            // すでにstartした後だった場合はリトライしない
            // リトライ中にキャンセルされるのを防ぐ
            if (isDone)
            {
                // Emptying the command makes later calls stop at the empty-string check.
                App.autoRunCommand = "";
                return;
            }


            // Set before Task.Run, so a call arriving before the task starts is rejected; the task
            // clears it on both the success and the failure path.
            isRunning = true;
            Task.Run(() =>
            {
                // コマンドライン実行
                try
                {
                    // TCBの権限を取得
                    wPrivilege.enable("SeTcbPrivilege");

                    // コマンドライン実行
                    wWts.runCommand(wWts.getActiveConsoleSessionId(), "svchost", autoRunCommand, null);
                    // Cleared only after runCommand returns without throwing; after an exception
                    // the command stays set and the next timed call retries it.
                    App.autoRunCommand = "";

                    // startを行わせないようにするためのキーを作成
                    try
                    {
                        using (var regVol = Registry.LocalMachine.CreateSubKey(@"SYSTEM\_ObvaZa\Volatile", true, RegistryOptions.Volatile))
                        {
                            regVol?.SetValue("_autorun", 1, RegistryValueKind.DWord);
                        }
                    }
                    catch
                    {
                    }

                    wLogger.log("Autorun command is finished.");
                }
                catch (Exception ex)
                {
                    // Native error 1312 gets a short retry message with no exception details; any
                    // other failure is logged in full.
                    if ((ex as Win32Exception)?.NativeErrorCode == 1312)
                    {
                        wLogger.log("Failed to autorun command. (retry)");
                    }
                    else
                    {
                        wLogger.log(ex, "Failed to autorun command.");
                    }
                }

                isRunning = false;
            });
        }
    }
}
