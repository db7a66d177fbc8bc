/*
 * Keeps each client's writeback VHD files consistent across servers and then applies them. refresh
 * publishes the writeback files this server holds, with their ticks, plus a Success, Failed or
 * Pending status for every context. syncAndApply waits for disk-file work to finish, then locks
 * the client's writeback and downloads each newer file from the server that has it. It then waits
 * until every online disk server reports Success for the same randomKey before applying.
 * contextMap, keyed by client number, is shared by these steps, isBusy and remove.
 */
using ObvaZa;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using wLibrary;

namespace SelteRio
{
	public class WritebackFiles
	{
		/// <summary>
		/// An entry outlives its thread. It stays until remove drops it or a later syncAndApply
		/// replaces it once it is finished.
		/// </summary>
		public static SortedDictionary<int, Context> contextMap = new();

		public class Context
		{
			public ulong clientMacNum;
			public int clientNumber;
			public bool isFailed = false;
			/// <summary>
			/// True only between the end of the waiting loop and the end of the worker, and isBusy
			/// counts only contexts with this flag set.
			/// </summary>
			public bool isRunning = false;
			public bool isSuccess = false;
			public string message;
			/// <summary>
			/// Tag put into published status strings so servers can match results of the same
			/// request. For example, 0x1A2B gives "Success 00001A2B".
			/// </summary>
			public int randomKey;
			public wSpeed speed = new wSpeed(1, 500);
		}

		public static string getWritebackFileName(int clientKey, long diskKey)
		{
			// The client key is padded to three digits and the disk key written as eight hex
			// digits. Client 7 with disk 0x1F gives "PC-007 0000001F.vhd", and larger values
			// simply widen.
			return $"PC-{clientKey:D3} {diskKey:X8}.vhd";
		}

		/*
		갱신 여부
		*/
		public static bool isRefreshing;

		/*
		"서버간 공유 데이터 변경"을 요청한다.

		@return 처리 시작 여부
		*/
		public static bool refresh()
		{
			if (isRefreshing)
				return false;

			isRefreshing = true;
			_ = Task.Run(() =>
			{
				using (var sdStream = new wStream())
				{
					try
					{
						var writebackFileNames = new SortedDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
						{
							// Files in the store-wide writeback directory are listed first.
							// Per-disk files found later overwrite entries of the same name.
							var writebackDirectory = App.store?.getWritebackPath();

							if (!string.IsNullOrEmpty(writebackDirectory))
							{
								foreach (var i in wDirFileEnumerator.get(writebackDirectory, "*.vhd", false))
								{
									writebackFileNames[i.cFileName] = i.lastWriteTimeUtc.Ticks;
								}
							}
						}

						var clients = App.store?.clients;
						if (clients?.Count > 0)
						{
							foreach (var client in clients)
							{
								foreach (var diskSetting in client.diskSettings)
								{
									var disk = diskSetting.disk;
									// Only file-type disks have their writeback files looked up.
									if (disk?.type != Disk.Type.File) continue;

									var writebackFileName = getWritebackFileName(client.number, disk.key);
									var writebackFileInfo = new wFileInfo(disk.fileDirectory + writebackFileName);

									if (writebackFileInfo.existsAndIsFile)
									{
										writebackFileNames[writebackFileName] = writebackFileInfo.lastWriteTimeUtc.Ticks;
									}
								}
							}
						}

						// Layout: an int count, then each file's name with a ushort length and its
						// ticks, then an int count of contexts, each as a client number and a
						// byte-length status string such as "Pending 0000002A".
						sdStream.writeInt(writebackFileNames.Count);

						foreach (var i in writebackFileNames)
						{
							sdStream.writeStringUShortLength(i.Key);
							sdStream.writeLong(i.Value);
						}

						lock (contextMap)
						{
							sdStream.writeInt(contextMap.Count);

							foreach (var context in contextMap)
							{
								sdStream.writeInt(context.Value.clientNumber);

								// Success is checked before Failed. A context with neither flag,
								// including one still waiting to start, is reported as Pending.
								if (context.Value.isSuccess)
								{
									sdStream.writeStringByteLength($"Success {context.Value.randomKey:X8}");
								}
								else if (context.Value.isFailed)
								{
									sdStream.writeStringByteLength($"Failed {context.Value.randomKey:X8}");
								}
								else
								{
									sdStream.writeStringByteLength($"Pending {context.Value.randomKey:X8}");
								}
							}
						}
					}
					catch (Exception e)
					{
						Import.writeLog(e, "Failed to get writeback files.");
					}

					// Published even after an exception, then this server's record is passed to
					// onReceivedSharedDataWritebackFiles.
					App.wmscServer?.setSharedData("WritebackFiles", sdStream.getBytes());
					var thisServer = App.serverGet(App.setting._serverId);
					App.wmscServer?.onReceivedSharedDataWritebackFiles(thisServer);
				}

				isRefreshing = false;
			});
			return true;
		}

		/// <summary>
		/// 디스크 관련 작업이 진행 중인지 검사한다.
		/// </summary>
		public static bool isBusy()
		{
			lock (contextMap)
			{
				// Unlike DiskFiles.isBusy, a context counts only while isRunning. Contexts still
				// in their waiting loop therefore do not block DiskFiles.sync.
				return contextMap.Any((i) => i.Value.isRunning && ((!i.Value.isSuccess && !i.Value.isFailed) || !string.IsNullOrEmpty(i.Value.message)));
			}
		}

		public static void remove(int clientNumber)
		{
			lock (contextMap)
			{
				if (contextMap.TryGetValue(clientNumber, out var context) == false) return;

				// Only finished contexts are dropped. A pending or running one is kept.
				if (context.isSuccess || context.isFailed)
					contextMap.Remove(clientNumber);
			}
		}

		/*
		라이트백 파일 동기화 후 적용한다.
		비동기로 호출되며 컨텍스트로 추적한다.

		@param randomKey 지정값이 attach됐을 때 랜덤키로 사용한다. 서버간 지정값 공유에 사용한다.
		*/
		public static void syncAndApply(int randomKey, int clientNumber)
		{
			var client = App.store?.getClientByNumber(clientNumber);
			if (client == null) return;

			Context context;
			lock (contextMap)
			{
				if (contextMap.TryGetValue(clientNumber, out context))
				{
					// An existing context always takes the new randomKey, even when the call then
					// returns because that context is still pending or running.
					context.randomKey = randomKey;

					if (context.isRunning || (!context.isSuccess && !context.isFailed))
						return;
				}

				// A finished context is replaced by a fresh one, so its flags, message and speed
				// start over.
				contextMap[clientNumber] = context = new()
				{
					clientMacNum = client.macNum,
					clientNumber = clientNumber,
					message = "라이트백 동기화 대기 중...",
					randomKey = randomKey
				};
			}

			new Thread(() =>
			{
				while (true)
				{
					// Rechecks once a second until no disk-file sync, compacting or merging is
					// active.
					if (DiskFiles.isBusy())
						context.message = "VHD 파일 동기화를 기다리는 중...";
					else if (Import.vhdIsCompacting())
						context.message = "VHD 파일 용량 줄이기를 기다리는 중...";
					else if (Import.vhdIsMerging())
						context.message = "VHD 자식 디스크 병합을 기다리는 중...";
					else
						break;

					Thread.Sleep(1000);
				}

				// Set only after the wait, so isBusy starts counting this context from here.
				context.isRunning = true;
				Common.resetTimeout("DiskFiles");
				bool isWritebackApplied = false;

				// The lock taken for this MAC number is released in finally on every path out of
				// the try, including exceptions.
				Import.writebackLock(context.clientMacNum);
				try
				{
					var errorMessage = syncAndApplyThread(context);
					if (errorMessage == null)
					{
						context.message = $"라이트백 동기화 완료 (다른 서버를 기다리는 중...)";
						// isSuccess is set before the wait, so the next refresh publishes Success
						// with this randomKey.
						context.isSuccess = true;

						// Polls every 1 ms. Success needs every disk server either to report
						// "Success" plus this randomKey for this client, or to be offline. Failure
						// needs any one server to report "Failed". Example: A reports Success
						// 0000002A and B is offline, so isSuccess is true. If both conditions
						// hold, success is handled first.
						for (bool isWait = true, isSuccess, isFailed; isWait; Thread.Sleep(1))
						{
							string message = null;

							isSuccess = App.store?.serversDisk?.All((i) => (i.live.syncAndApplyMessageMap?.TryGetValue(clientNumber, out message) == true && message == $"Success {context.randomKey:X8}") || (ControllerThread.isServerOnline(i._id) == false)) == true;
							isFailed = App.store?.serversDisk?.Any((i) => i.live.syncAndApplyMessageMap?.TryGetValue(clientNumber, out message) == true && message == $"Failed {context.randomKey:X8}") == true;

							if (isSuccess || isFailed)
							{
								if (isSuccess)
								{
									// Apply runs only after all servers agree. Its progress text
									// is polled into message until it comes back empty, which ends
									// the wait.
									Import.writebackApply(context.clientMacNum);

									var sb = new StringBuilder(256);
									while (true)
									{
										sb.Clear();
										// sb is cleared on each round so old text does not linger,
										// and its capacity of 256 is passed as the buffer size.
										Import.writebackGetApplyMessage(context.clientMacNum, sb, sb.Capacity);
										context.message = sb.ToString();

										if (string.IsNullOrEmpty(context.message))
										{
											isWritebackApplied = true;
											break;
										}
										Thread.Sleep(1);
									}
								}
								else
								{
									context.message = $"라이트백 동기화 실패 (다른 서버의 오류)";
									context.isFailed = true;
								}

								isWait = false;
							}
						}
					}
					else
					{
						context.message = $"라이트백 동기화 실패 (현재 서버의 오류) {errorMessage}";
						context.isFailed = true;
					}
				}
				catch (Exception e)
				{
					context.message = $"라이트백 동기화 실패 (현재 서버의 오류) 0x{e.HResult:X8} {e.GetType()}: {e.Message}";
					context.isFailed = true;

					Import.writeLog($"Failed to sync writeback files!" + Environment.NewLine + $"0x{e.HResult:X8} {e.GetType()}: {e.Message}" + Environment.NewLine + e.StackTrace);
				}
				finally
				{
					Import.writebackUnlock(context.clientMacNum);
				}

				// Cleared after unlock. The context keeps its final message in contextMap until
				// remove or a new syncAndApply.
				context.isRunning = false;
			})
			{ IsBackground = true, Name = $"_SyncAndApply #{clientNumber}" }.Start();
		}

		/*
		@return Error message or null
		*/
		private static string syncAndApplyThread(Context context)
		{
			var thisServerId = App.setting?._serverId;
			if (thisServerId == null) return "서버 아이디가 없음";

			var store = App.store;
			if (store == null) return "매장 정보가 없음";

			var servers = store.serversDisk;
			if (servers == null) return "서버 목록 정보가 없음";

			var client = store.getClientByNumber(context.clientNumber);
			if (client == null) return $"해당 클라이언트 {context.clientNumber}번의 정보가 않음";

			// Keys of the client's disk settings whose disk exists in the store as a file-type
			// disk, in settings order. The result is null when the client has no disk settings.
			long[] flexibleDisks = client.diskSettings?.Where((i) => store.disks?.Exists((j) => i.diskKey == j.key && j.type == Disk.Type.File) ?? false).Select((i) => i.diskKey).ToArray();
			if (flexibleDisks == null) return "디스크 목록 정보가 없음";

			foreach (var flexibleDisk in flexibleDisks)
			{
				var writebackFileName = getWritebackFileName(context.clientNumber, flexibleDisk);

				Import.writeLog($"'{writebackFileName}' Selecting a server...");

				Server syncServer = null;
				long syncTime = long.MinValue;

				foreach (var i in servers)
				{
					// Stays long.MinValue when the map lacks the name. A stored time of 0 is
					// logged as NotExist but can still be chosen.
					var fileTime = long.MinValue;
					var fileExists = i.live.writebackFileTimeMap?.TryGetValue(writebackFileName, out fileTime);
					Import.writeLog($"'{writebackFileName}' [{i}] {(fileExists != true || fileTime == 0 ? "NotExist" : wCommon.dateTimeToString(new DateTime(fileTime, DateTimeKind.Utc).ToLocalTime(), true))}");

					if (fileExists == true)
					{
						// Same rule as DiskFiles: the newest time wins, and a tie goes to this
						// server.
						if (syncServer == null || (syncTime < fileTime || (syncTime == fileTime && i._id == thisServerId)))
						{
							syncServer = i;
							syncTime = fileTime;
						}
					}
				}
				if (syncServer == null)
				{
					// When no server holds the file, a single-server setup skips this disk, but
					// with several servers the whole request fails.
					if (servers.Count > 1)
						return "동기화 파일을 받을 서버를 찾을 수 없음";
					continue;
				}
				else if (syncServer._id == thisServerId)
				{
					continue;
				}

				var flexibleDiskFileName = store.getDisk(flexibleDisk).fileDirectory + writebackFileName;

				var fileInfo = new wFileInfo(flexibleDiskFileName);
				if (fileInfo.existsAndIsFile)
				{
					// The local file already has the winning time, so this disk is skipped.
					if (fileInfo.lastWriteTimeUtc.Ticks == syncTime)
						continue;
				}

				var syncEp = App.wmscServer?.getSocketRemoteIpEndPoint(syncServer.socketId);
				if (syncEp == null) return "동기화 파일을 받을 서버 주소를 알 수 없음";

				long lastDownloadedSize = 0;

				var httpRequestContext = new wHttpClientContext
				{
					downloadFileName = fileInfo.fileName + ".tmp",
					progressCallbackInterval = 500,
					progressCallback = (_, downloadedSize, totalSize) =>
					{
						context.speed.update((int)(downloadedSize - lastDownloadedSize));
						lastDownloadedSize = downloadedSize;

						context.message = $"라이트백 동기화 중... ({wCommon.byteSizeToString(downloadedSize)} / {wCommon.byteSizeToString(totalSize ?? 0)}) {context.speed}";
						Import.writeLog($"'{writebackFileName}' Syncing... {context.message}");

						return true;
					}
				};

				// 디렉터리가 없으면 생성한다.
				try { Directory.CreateDirectory(Path.GetDirectoryName(httpRequestContext.downloadFileName)); } catch { }

				context.message = $"라이트백 동기화 연결 중... {syncEp.Address}";
				// Up to 10 attempts with a 500 ms sleep after each failure, about 5 s of sleeping
				// at most. The last response is kept for the checks below.
				for (int i = 0, imax = 10; i < imax; i++)
				{
					var httpRequestTask = wHttpClient.request($"http://{syncEp.Address}:{PacketCommon.portNumberForServerHttp}/Writeback/{writebackFileName}?diskKey={flexibleDisk}", httpRequestContext);
					httpRequestTask.Wait();

					fileInfo = new wFileInfo(httpRequestContext.downloadFileName);

					if (httpRequestContext.responseStatusCode == HttpStatusCode.OK)
						break;
					else
						Thread.Sleep(500);
				}

				if (httpRequestContext.responseStatusCode != HttpStatusCode.OK)
				{
					try { File.Delete(httpRequestContext.downloadFileName); } catch { }

					var err = $"HTTP 오류 - {httpRequestContext.responseStatusCode}{Environment.NewLine}{App.exceptionToString(httpRequestContext.responseException)}".TrimEnd();
					Import.writeLog($"'{writebackFileName}' {err}");
					return err;
				}

				// The length on disk, as text, must equal the FileSize header exactly.
				if (fileInfo.length.ToString() != httpRequestContext.tryGetFirstResponseHeader("FileSize"))
				{
					try { File.Delete(httpRequestContext.downloadFileName); } catch { }

					var err = $"HTTP 오류 - 파일 크기 다름";
					Import.writeLog($"'{writebackFileName}' {err}");
					return err;
				}

				if (!long.TryParse(httpRequestContext.tryGetFirstResponseHeader("LastWriteTimeUtc"), out long lastWriteTicks))
				{
					try { File.Delete(httpRequestContext.downloadFileName); } catch { }

					var err = $"HTTP 오류 - 파일 수정 시각";
					Import.writeLog($"'{writebackFileName}' {err}");
					return err;
				}

				// Setting the sender's time lets the skip check for this disk match on the next
				// run.
				fileInfo.lastWriteTimeUtc = new DateTime(lastWriteTicks, DateTimeKind.Utc);

				// A failed delete is ignored. File.Move then throws if the target still exists,
				// and that exception reaches the catch in syncAndApply.
				try { File.Delete(flexibleDiskFileName); } catch { }
				File.Move(httpRequestContext.downloadFileName, flexibleDiskFileName);

				Import.writeLog($"'{writebackFileName}' Synced.");
			}
			// Reached only after every disk was synced or skipped. The first failure returns early
			// and leaves later disks untouched.
			return null;
		}
	}
}
