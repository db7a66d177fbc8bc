using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace EvriVex
{
    /// <summary>
    /// A small window on top of the desktop that asks the user to restart the computer, shown while
    /// the disk-files drive is low on space (SsdResetSizeCheck).
    /// </summary>
    public static class RebootWindow
    {
        private static volatile Window window;

        public static void show()
        {
            invoke(() =>
            {
                if (window != null)
                {
                    return;
                }
                window = new Window
                {
                    Title = "EvriVex",
                    Content = new TextBlock { Text = "디스크 공간이 부족합니다. 컴퓨터를 다시 시작해 주세요.", Margin = new Thickness(24), FontSize = 16, TextWrapping = TextWrapping.Wrap },
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                    ShowInTaskbar = false,
                };
                // Closed by the user, it comes back at the next check that still finds the drive low.
                window.Closed += (sender, e) => window = null;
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
            invoke(() =>
            {
                window?.Close();
                window = null;
            });
        }

        private static Dispatcher dispatcher;

        /// <summary>
        /// Runs the action on the dispatcher of the WPF application if there is one, or else on one
        /// STA thread of this library's own, so that every window lives on the same thread.
        /// </summary>
        internal static void invoke(Action action)
        {
            var current = Application.Current?.Dispatcher;
            if (current == null)
            {
                lock (typeof(RebootWindow))
                {
                    if (dispatcher == null)
                    {
                        using (var ready = new ManualResetEventSlim())
                        {
                            var thread = new Thread(() =>
                            {
                                dispatcher = Dispatcher.CurrentDispatcher;
                                ready.Set();
                                Dispatcher.Run();
                            }) { IsBackground = true, Name = "EvriVex windows" };
                            thread.SetApartmentState(ApartmentState.STA);
                            thread.Start();
                            ready.Wait();
                        }
                    }
                    current = dispatcher;
                }
            }
            current.BeginInvoke(action);
        }
    }
}
