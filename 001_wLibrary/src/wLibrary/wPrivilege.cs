using System;
using System.Runtime.InteropServices;

namespace wLibrary
{

	/// <summary>
	/// Enables a privilege in the token of the current process, using the token P/Invokes that
	/// wBcdEdit declares.
	/// </summary>
	public static class wPrivilege
	{

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);

		/// <summary>
		/// True only when the privilege is held by the token and now enabled.
		/// </summary>
		public static bool enable(string name)
		{
			var tokenHandle = IntPtr.Zero;
			// TOKEN_ADJUST_PRIVILEGES (32) | TOKEN_QUERY (8)
			if (!wBcdEdit.OpenProcessToken(wBcdEdit.GetCurrentProcess(), 32 | 8, ref tokenHandle)) { return false; }
			try
			{
				var luid = new wBcdEdit.LUID();
				if (!wBcdEdit.LookupPrivilegeValueW(null, name, ref luid)) { return false; }
				// One privilege with SE_PRIVILEGE_ENABLED (2).
				var newState = new wBcdEdit.TOKEN_PRIVILEGES() { privilegeCount = 1, luid = luid, attributes = 2 };
				// AdjustTokenPrivileges also succeeds for a privilege the token does not hold; it
				// then sets ERROR_NOT_ALL_ASSIGNED (1300) instead of 0 as the last error.
				return wBcdEdit.AdjustTokenPrivileges(tokenHandle, false, ref newState, Marshal.SizeOf(newState), IntPtr.Zero, IntPtr.Zero)
					&& Marshal.GetLastWin32Error() == 0;
			}
			finally
			{
				CloseHandle(tokenHandle);
			}
		}

	}

}
