using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace wLibrary
{
	/// <summary>
	/// Windows services through the service control manager (advapi32). Every action returns the
	/// Win32 error code of the call that failed, or 0 on success, so a caller can show it with
	/// Win32Exception. For example stopping a service that is not running gives 1062
	/// (ERROR_SERVICE_NOT_ACTIVE) and a missing service gives 1060 (ERROR_SERVICE_DOES_NOT_EXIST).
	/// </summary>
	public static class wService
	{
		/// <summary>
		/// The SERVICE_* state values of SERVICE_STATUS.dwCurrentState, plus NotInstalled, and
		/// Unknown when the state cannot be read.
		/// </summary>
		public enum ServiceState
		{
			Unknown = -1,
			NotInstalled = 0,
			Stopped = 1,
			StartPending = 2,
			StopPending = 3,
			Running = 4,
			ContinuePending = 5,
			PausePending = 6,
			Paused = 7,
		}

		/// <summary>
		/// The SERVICE_*_START values of CreateService and ChangeServiceConfig.
		/// </summary>
		public enum ServiceStartType
		{
			Boot = 0,
			System = 1,
			Automatic = 2,
			Manual = 3,
			Disabled = 4,
		}

		const uint SC_MANAGER_CONNECT = 0x0001;
		const uint SC_MANAGER_CREATE_SERVICE = 0x0002;
		const uint SERVICE_QUERY_CONFIG = 0x0001;
		const uint SERVICE_CHANGE_CONFIG = 0x0002;
		const uint SERVICE_QUERY_STATUS = 0x0004;
		const uint SERVICE_START = 0x0010;
		const uint SERVICE_STOP = 0x0020;
		const uint DELETE = 0x10000;
		const uint SERVICE_ALL_ACCESS = 0xF01FF;
		const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
		const uint SERVICE_ERROR_NORMAL = 0x00000001;
		const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
		const uint SERVICE_CONTROL_STOP = 0x00000001;
		const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
		const int ERROR_SERVICE_REQUEST_TIMEOUT = 1053;

		[StructLayout(LayoutKind.Sequential)]
		struct SERVICE_STATUS
		{
			public uint dwServiceType;
			public uint dwCurrentState;
			public uint dwControlsAccepted;
			public uint dwWin32ExitCode;
			public uint dwServiceSpecificExitCode;
			public uint dwCheckPoint;
			public uint dwWaitHint;
		}

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
		static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
		static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateServiceW")]
		static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfigW")]
		static extern bool ChangeServiceConfig(IntPtr hService, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "StartServiceW")]
		static extern bool StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors);

		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool ControlService(IntPtr hService, uint dwControl, ref SERVICE_STATUS lpServiceStatus);

		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS lpServiceStatus);

		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool DeleteService(IntPtr hService);

		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool CloseServiceHandle(IntPtr hSCObject);

		/// <summary>
		/// Opens the service with the given access and runs action on its handle. The handles are
		/// always closed. Returns the error of OpenSCManager or OpenService, or action's result.
		/// </summary>
		static int withService(string serviceName, uint scManagerAccess, uint serviceAccess, Func<IntPtr, int> action)
		{
			var scManager = OpenSCManager(null, null, scManagerAccess);
			if (scManager == IntPtr.Zero) return Marshal.GetLastWin32Error();
			try
			{
				var service = OpenService(scManager, serviceName, serviceAccess);
				if (service == IntPtr.Zero) return Marshal.GetLastWin32Error();
				try
				{
					return action(service);
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(scManager);
			}
		}

		/// <summary>
		/// Installs an own-process service that starts automatically as LocalSystem. A null display
		/// name shows the service name.
		/// </summary>
		public static int install(string serviceName, string displayName, string binaryPathName)
		{
			var scManager = OpenSCManager(null, null, SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE);
			if (scManager == IntPtr.Zero) return Marshal.GetLastWin32Error();
			try
			{
				var service = CreateService(scManager, serviceName, displayName ?? serviceName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, (uint)ServiceStartType.Automatic, SERVICE_ERROR_NORMAL, binaryPathName, null, IntPtr.Zero, null, null, null);
				if (service == IntPtr.Zero) return Marshal.GetLastWin32Error();
				CloseServiceHandle(service);
				return 0;
			}
			finally
			{
				CloseServiceHandle(scManager);
			}
		}

		public static int start(string serviceName)
		{
			return withService(serviceName, SC_MANAGER_CONNECT, SERVICE_START, service => StartService(service, 0, null) ? 0 : Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Sends the stop control. With wait, polls the state until the service has stopped, for
		/// at most 30 seconds, and gives 1053 (ERROR_SERVICE_REQUEST_TIMEOUT) when it has not.
		/// </summary>
		public static int stop(string serviceName, bool wait)
		{
			return withService(serviceName, SC_MANAGER_CONNECT, SERVICE_STOP | SERVICE_QUERY_STATUS, service =>
			{
				var status = new SERVICE_STATUS();
				if (!ControlService(service, SERVICE_CONTROL_STOP, ref status)) return Marshal.GetLastWin32Error();
				if (!wait) return 0;

				for (var startMs = Environment.TickCount; Environment.TickCount - startMs < 30000; Thread.Sleep(250))
				{
					if (!QueryServiceStatus(service, ref status)) return Marshal.GetLastWin32Error();
					if (status.dwCurrentState == (uint)ServiceState.Stopped) return 0;
				}
				return ERROR_SERVICE_REQUEST_TIMEOUT;
			});
		}

		/// <summary>
		/// Marks the service for deletion; the manager removes it once no handle is open and it has
		/// stopped.
		/// </summary>
		public static int uninstall(string serviceName)
		{
			return withService(serviceName, SC_MANAGER_CONNECT, DELETE, service => DeleteService(service) ? 0 : Marshal.GetLastWin32Error());
		}

		public static ServiceState getState(string serviceName)
		{
			var state = ServiceState.Unknown;
			var error = withService(serviceName, SC_MANAGER_CONNECT, SERVICE_QUERY_STATUS, service =>
			{
				var status = new SERVICE_STATUS();
				if (!QueryServiceStatus(service, ref status)) return Marshal.GetLastWin32Error();
				state = (ServiceState)status.dwCurrentState;
				return 0;
			});
			return error == ERROR_SERVICE_DOES_NOT_EXIST ? ServiceState.NotInstalled : state;
		}

		public static int setServiceStartType(string serviceName, ServiceStartType startType)
		{
			return withService(serviceName, SC_MANAGER_CONNECT, SERVICE_CHANGE_CONFIG | SERVICE_QUERY_CONFIG, service =>
				ChangeServiceConfig(service, SERVICE_NO_CHANGE, (uint)startType, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null) ? 0 : Marshal.GetLastWin32Error());
		}
	}
}
