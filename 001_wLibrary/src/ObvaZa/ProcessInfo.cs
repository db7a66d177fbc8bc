/*
 * Keeps a static snapshot of running processes keyed by pid, rebuilt by refresh, plus a
 * case-insensitive cache of small icon PNG bytes keyed by executable path. For a pid still
 * running, refresh reuses the entry from the previous snapshot, so its cpuUsagePerf keeps earlier
 * readings. It then swaps in newly built dictionaries, which drops exited processes and icons no
 * longer in use. The icon and iconBytes properties read bytes from the Live object that liveMap
 * holds for the pid, and changedAll notifies every display property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using wLibrary;

namespace ObvaZa
{
	public class ProcessInfo : INotifyPropertyChanged
	{
		static public Dictionary<string, byte[]> iconMap = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		static public Dictionary<int, ProcessInfo> infoMap = new Dictionary<int, ProcessInfo>();

		public class Live
		{
			public byte[] iconBytes { get; set; }
		}

		public class LiveMap
		{
			/// <summary>
			/// Creates a Live for a new pid under the lock and returns the same one afterwards; a
			/// pid of zero or below gets a fresh Live that is not stored.
			/// </summary>
			public Live get(int id)
			{
				if (id <= 0)
					return new Live();

				lock (map)
				{
					if (map.TryGetValue(id, out var result))
						return result;

					map[id] = result = new Live();
					return result;
				}
			}

			Dictionary<int, Live> map = new Dictionary<int, Live>();
		}

		public LiveMap liveMap;
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		[return: MarshalAs(UnmanagedType.Bool)]
		static extern bool CloseHandle(IntPtr hObject);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, ref IntPtr TokenHandle);

		static string getProcessUser(Process process)
		{
			IntPtr processToken = IntPtr.Zero;

			try
			{
				// On failure or any exception the user is null; the token handle is closed in
				// finally however the method leaves.
				if (OpenProcessToken(process.Handle, 8, ref processToken) != true)
					return null;

				using (var identity = new WindowsIdentity(processToken))
				{
					string name = identity.Name;
					int backslashIndex = name.IndexOf("\\");
					return (backslashIndex != -1) ? name.Substring(backslashIndex + 1) : name;
				}
			}
			catch
			{
			}
			finally
			{
				if (processToken != IntPtr.Zero)
					CloseHandle(processToken);
			}

			return null;
		}

		static public void refresh()
		{
			// Returns early unless Common.isTimedout reports true for this key, which limits how
			// often the snapshot is rebuilt.
			if (Common.isTimedout("ProcessInfoRefresh", 500) != true)
				return;

			try
			{
				var infoMap = new Dictionary<int, ProcessInfo>();

				foreach (Process process in Process.GetProcesses())
				{
					using (process)
					{
						// Path, name, session and user are read only when a pid is first seen;
						// MainModule and ProcessName can throw for processes that cannot be
						// inspected, leaving those fields null.
						if (ProcessInfo.infoMap.TryGetValue(process.Id, out var processInfo) != true)
						{
							processInfo = new ProcessInfo();
							processInfo.cpuUsagePerf = new wUsagePerf();

							try
							{
								processInfo.fileName = process.MainModule.FileName;
							}
							catch
							{
							}

							processInfo.pid = process.Id;

							try
							{
								processInfo.processName = process.ProcessName;
							}
							catch
							{
							}

							processInfo.sid = process.SessionId;
							processInfo.userName = getProcessUser(process);
						}

						try
						{
							// Process time is divided by the core count so usage is measured
							// against the whole machine.
							processInfo.cpuUsagePerf.refresh(process.TotalProcessorTime.Ticks / Environment.ProcessorCount);
						}
						catch
						{
						}

						try
						{
							processInfo.title = process.MainWindowTitle;
						}
						catch
						{
						}

						try
						{
							processInfo.workingSet = process.WorkingSet64;
						}
						catch
						{
						}

						infoMap[process.Id] = processInfo;
					}
				}

				// The new map is published only after it is complete.
				ProcessInfo.infoMap = infoMap;

				var iconMap = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

				foreach (var item in ProcessInfo.infoMap.Values)
				{
					if (item.fileName != null)
					{
						// A path already in the old cache reuses its bytes; a failed extraction is
						// stored as an empty array, so it is not tried again.
						if (ProcessInfo.iconMap.TryGetValue(item.fileName, out var iconBytes) != true)
						{
							try
							{
								var bitmapSource = wIconExtractor.extract(item.fileName, wIconExtractor.Size.Small);
								if (bitmapSource != null)
								{
									using (var memoryStream = new MemoryStream())
									{
										var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
										encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapSource));
										encoder.Save(memoryStream);

										iconBytes = memoryStream.ToArray();
									}
								}
							}
							catch
							{
							}
						}

						iconMap[item.fileName] = iconBytes ?? new byte[0];
					}
				}

				ProcessInfo.iconMap = iconMap;
			}
			catch
			{
			}
		}

		public wUsagePerf cpuUsagePerf { get; set; }
		public string fileName { get; set; }
		public int pid { get; set; }
		public string processName { get; set; }
		public int sid { get; set; }
		public string title { get; set; }
		public string userName { get; set; }
		public long workingSet { get; set; }

		/// <summary>
		/// The value times 100 with one decimal, e.g. 0.125 gives "12.5%".
		/// </summary>
		public string cpuUsageStr => string.Format("{0:N1}%", cpuUsagePerf.value * 100);
		public System.Windows.Media.Imaging.BitmapImage icon
		{
			get
			{
				try
				{
					byte[] iconBytes = this.iconBytes;
					if ((iconBytes == null) || (iconBytes.Length == 0))
						return null;

					using (var memoryStream = new MemoryStream(iconBytes, false))
					{
						var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();

						bitmapImage.BeginInit();
						bitmapImage.StreamSource = memoryStream;
						// OnLoad reads the whole stream during EndInit, so the image stays usable
						// after the stream is disposed.
						bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
						bitmapImage.EndInit();

						return bitmapImage;
					}
				}
				catch
				{
				}

				return null;
			}
		}
		public byte[] iconBytes => live.iconBytes;
		public Live live => liveMap.get(pid);
		public string processNameStr => (fileName != null) ? Path.GetFileName(fileName) : processName;
		/// <summary>
		/// Bytes to whole kilobytes, e.g. 1,048,576 gives "1,024 KB".
		/// </summary>
		public string workingSetStr => string.Format("{0:N0} KB", workingSet / 1024);

		public event PropertyChangedEventHandler PropertyChanged;
		public void changed(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public void changedAll()
		{
			changed("cpuUsageStr");
			changed("fileName");
			changed("icon");
			changed("pid");
			changed("processNameStr");
			changed("sid");
			changed("title");
			changed("userName");
			changed("workingSetStr");
		}
	}
}
