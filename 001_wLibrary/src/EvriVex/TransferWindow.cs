/*
 * Shows a topmost progress window for the local SSD preparation on the dispatcher thread that
 * RebootWindow.invoke picks, so it shares a thread with the reboot window. The window polls the
 * static state of VhdDiskCreateThread every 500 ms instead of being sent updates. show builds one
 * window and its timer. Closing it, by the user or through hide, stops the timer and clears the
 * field, so a later show builds them anew.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace EvriVex
{
    /// <summary>
    /// A small window with the progress of the local SSD's preparation (VhdDiskCreateThread): its
    /// message, the bytes of the VHDs downloaded so far and the speed, refreshed twice a second.
    /// </summary>
    public static class TransferWindow
    {
        /// <summary>
        /// Set and cleared only inside invoked actions, but hide reads it from the caller's thread.
        /// </summary>
        private static volatile Window window;
        private static DispatcherTimer timer;

        public static void show()
        {
            RebootWindow.invoke(() =>
            {
                // A show while the window is up does nothing, so there is only one window and one
                // timer.
                if (window != null)
                {
                    return;
                }
                var messageText = new TextBlock { FontSize = 16 };
                var progressBar = new ProgressBar { Height = 16, Margin = new Thickness(0, 12, 0, 6), Maximum = 1 };
                var sizeText = new TextBlock();
                var panel = new StackPanel { Margin = new Thickness(24), Width = 480 };
                panel.Children.Add(messageText);
                panel.Children.Add(progressBar);
                panel.Children.Add(sizeText);
                window = new Window
                {
                    Title = "EvriVex",
                    Content = panel,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                };
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                timer.Tick += (sender, e) =>
                {
                    var thread = VhdDiskCreateThread.vhdDiskCreateThread;
                    var diskFiles = thread?.diskFiles;
                    // With no thread or no disk files, both sums are 0. For example, files of 100
                    // and 300 bytes with 100 and 50 downloaded give done 150 and total 400, so the
                    // bar shows 0.375 against a Maximum of 1.
                    long total = diskFiles?.Sum(i => i.fileInfoSize) ?? 0, done = diskFiles?.Sum(i => i.downloadedSize) ?? 0;
                    messageText.Text = thread?.message ?? "";
                    progressBar.Value = total > 0 ? (double)done / total : 0;
                    sizeText.Text = total > 0 ? $"{wLibrary.wCommon.byteSizeToString(done)} / {wLibrary.wCommon.byteSizeToString(total)} ({VhdDiskCreateThread.speed})" : "";
                };
                // Runs for a user close and for hide alike, so no timer is left polling.
                window.Closed += (sender, e) =>
                {
                    timer.Stop();
                    window = null;
                };
                timer.Start();
                window.Show();
            });
        }

        public static void hide()
        {
            // Nothing shown, nothing to do: no dispatcher is started for it.
            if (window == null)
            {
                return;
            }
            RebootWindow.invoke(() =>
            {
                window?.Close();
                window = null;
            });
        }
    }
}
