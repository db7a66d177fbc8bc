/*
 * Runs the program as a Windows service named SelteRio. Starting the service starts
 * ControllerThread. Stopping it stops ControllerThread and then asks the WPF application to shut
 * down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ServiceProcess;

namespace SelteRio
{
    public class AppService : ServiceBase
    {
		private System.ComponentModel.IContainer components;

		public AppService()
		{
			InitializeComponent();
		}

		/// <summary>
		/// 요청 서비스가 실행될 때 실행됩니다.
		/// </summary>
		protected override void OnStart(string[] args)
        {
			ControllerThread.start();
		}

        /// <summary>
        /// 요청 서비스가 중지될 때 실행됩니다.
        /// </summary>
        protected override void OnStop()
        {
			ControllerThread.stop();
			// OnStop is called on a service thread, so Shutdown is queued on the application's
			// dispatcher and is not waited for. Application.Current must still exist at this
			// point.
			Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			// 
			// AppService
			// 
			this.ServiceName = "SelteRio";
		}
	}
}
