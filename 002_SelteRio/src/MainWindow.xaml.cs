/*
 * Drives a small control window for a Windows service registered under App.serviceName. The user
 * can edit the stored server id, install and start the service, or stop and remove it. Button
 * availability is recomputed from the service's current state on load and then once a second by a
 * dispatcher timer, so changes made outside the window also show up. Install stays disabled until
 * a server id is saved. Service calls go through wService, and any nonzero return code is shown
 * together with its Win32 message text.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Management;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using wLibrary;

namespace SelteRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created only in Window_Loaded, so it is still null if the window closes before loading.
        /// </summary>
        private DispatcherTimer dispatcherTimer;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            refreshButtons();

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
            // Polling keeps the buttons in step with service state changes made elsewhere, since
            // nothing here raises an event for them.
            dispatcherTimer.Tick += (_, _) => { refreshButtons(); };
            dispatcherTimer.Start();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Null-conditional because the timer exists only after Window_Loaded has run.
            dispatcherTimer?.Stop();
            App.Current.Shutdown();
        }

        private void keyButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new KeyWindow() { Owner = this, key = App.setting._serverId };
            // A cancelled dialog or an unchanged key returns early, so the settings file is only
            // saved on a real change.
            if (!window.ShowDialog().GetValueOrDefault()) return;
            if (App.setting._serverId == window.key) return;
            App.setting._serverId = window.key;
            App.setting.save();
            refreshButtons();
        }

        private void serviceInstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Any existing registration is stopped and removed first, with both results ignored,
            // so installing again replaces it instead of failing.
            wService.stop(App.serviceName, true);
            wService.uninstall(App.serviceName);

            // The service command line is the quoted assembly path followed by the argument
            // service.
            var errorCode = wService.install(App.serviceName, null, $"\"{App.ResourceAssembly.Location}\" service");
            if (errorCode != 0) { showErrorMessageBox("서비스 설치 실패!", errorCode); return; }

            errorCode = wService.start(App.serviceName);
            if (errorCode != 0) { showErrorMessageBox("서비스 시작 실패!", errorCode); return; }

            refreshButtons();
            wMessageBox.show(this, "서비스 설치 및 시작 완료!", "확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void serviceUninstallButton_Click(object sender, RoutedEventArgs e)
        {
            var errorCode = wService.stop(App.serviceName, true);
            switch (errorCode)
            {
                // A stop result of 1062 is handled the same as success, so removal still proceeds.
                case 0:
                case 1062:
                    errorCode = wService.uninstall(App.serviceName);
                    if (errorCode != 0) { showErrorMessageBox("서비스 삭제 실패!", errorCode); return; }
                    else
                    {
                        refreshButtons();
                        wMessageBox.show(this, "서비스 중지 및 삭제 완료!", "확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    break;
                default:
                    showErrorMessageBox("서비스 중지 실패!", errorCode);
                    break;
            }
        }

        private void refreshButtons()
        {
            var state = wService.getState(App.serviceName);
            // Any state other than the three listed leaves every button as it was.
            switch (state)
            {
                case wService.ServiceState.Stopped:
                case wService.ServiceState.NotInstalled:
                    keyButton.IsEnabled = true;
                    // Without a server id the service is not offered for install, so both service
                    // buttons stay disabled.
                    if (string.IsNullOrEmpty(App.setting._serverId))
                    {
                        serviceInstallButton.IsEnabled = false;
                        serviceUninstallButton.IsEnabled = false;
                    }
                    else
                    {
                        serviceInstallButton.IsEnabled = true;
                        serviceUninstallButton.IsEnabled = false;
                    }
                    break;
                case wService.ServiceState.Running:
                    keyButton.IsEnabled = false;
                    serviceInstallButton.IsEnabled = false;
                    serviceUninstallButton.IsEnabled = true;
                    break;
            }
        }

        private void showErrorMessageBox(string message, int errorCode)
        {
            // A Win32Exception built from the code supplies the system's message text for that
            // code.
            var exception = new System.ComponentModel.Win32Exception(errorCode);
            wMessageBox.show(this, $"{message}\r\n\r\n{errorCode} : {exception.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
