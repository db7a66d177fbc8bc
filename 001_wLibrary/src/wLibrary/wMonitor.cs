/*
 * Turns the display on or off by posting WM_SYSCOMMAND with SC_MONITORPOWER to all top-level
 * windows (handle -1, HWND_BROADCAST); lParam -1 means on and 2 means off.
 */
using System;
using System.Runtime.InteropServices;

namespace wLibrary
{
	public class wMonitor
	{
		const int WM_SYSCOMMAND = 0x112;
		const int SC_MONITORPOWER = 0xF170;

		[DllImport("user32.dll")]
		static extern int PostMessage(
			IntPtr hWnd,
			int wMsg,
			IntPtr wParam,
			IntPtr lParam);

		public static void turnOn()
		{
			PostMessage(new IntPtr(-1), WM_SYSCOMMAND, new IntPtr(SC_MONITORPOWER), new IntPtr(-1));
		}

		public static void turnOff()
		{
			PostMessage(new IntPtr(-1), WM_SYSCOMMAND, new IntPtr(SC_MONITORPOWER), new IntPtr(2));
		}
	}
}
