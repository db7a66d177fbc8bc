/*
 * Keeps boot VHD files the same across servers. refresh publishes this server's .vhd file names
 * with their last write ticks as shared data, or an empty payload while writeback, compacting or
 * merging is going on. sync starts a background thread that waits for that other work to finish,
 * then downloads the copy with the newest time from the server that holds it. Each sync is tracked
 * in contextMap, which isBusy also reads. WritebackFiles waits on DiskFiles.isBusy in the same way
 * that this class waits on WritebackFiles.isBusy.
 */
using ObvaZa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using wLibrary;

namespace SelteRio
{
	/*
	부팅 디스크 관리

	@kind VHD 파일 이름
	*/
	public class DiskFiles
	{
		/*
		@kind VHD 파일 이름 / 컨텍스트
		*/
		public static SortedDictionary<string, Context> contextMap = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// State of one sync. message is kept non-empty from creation until the entry is removed,
		/// so every entry counts as busy for its whole life.
		/// </summary>
		public class Context
		{
			public long diskKey;
			public string fileName;
			public bool isFailed = false;
			public bool isSuccess = false;
			public string message;
			/// <summary>
			/// The download progress callback feeds it the bytes received, and its text is added to
			/// message.
			/// </summary>
			public wSpeed speed = new wSpeed(1, 500);
		}

		/*
		갱신 여부
		*/
		public static bool isRefreshing;

		/// <summary>
		/// Any value above zero makes isBusy return true, whatever contextMap holds.
		/// </summary>
		public static volatile int uploadCount;

		/*
		"서버간 공유 데이터 변경"을 요청한다.

		@return 처리 시작 여부
		*/
		public static bool refresh()
		{
			// A call made while a refresh is still running returns false and starts nothing. The
			// flag is cleared only at the end of the background task, so such a request is
			// dropped, not queued.
			if (isRefreshing)
				return false;

			isRefreshing = true;
			_ = Task.Run(() =>
			{
				using (var sdStream = new wStream())
				{
					// While writeback, compacting or merging work runs, an empty byte array is
					// published in place of the file list.
					if (WritebackFiles.isBusy() || Import.vhdIsCompacting() || Import.vhdIsMerging())
					{
						App.wmscServer?.setSharedData("DiskFiles", new byte[0]);
					}
					else
					{
						try
						{
							// The key is the file name only, compared without case, so two disks
							// whose paths share a file name collapse into one entry and the later
							// one wins.
							var bootableFileNames = new SortedDictionary<string, long>(StringComparer.OrdinalIgnoreCase);

							foreach (var i in App.store?.disks ?? [])
							{
								// Only file-type disks whose path ends in .vhd, in any case, are
								// listed. For example, Boot.VHD qualifies and Boot.vhdx does not.
								if (i.type != Disk.Type.File || !i.path.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase)) continue;

								var fileInfo = new wFileInfo(i.path);
								if (fileInfo.existsAndIsFile)
								{
									bootableFileNames[fileInfo.fileName] = fileInfo.lastWriteTimeUtc.Ticks;
								}
							}

							// Payload layout: an int count, then for each file in sorted name
							// order its name with a ushort length prefix and its last write time
							// as a long of ticks.
							sdStream.writeInt(bootableFileNames.Count);

							foreach (var i in bootableFileNames)
							{
								sdStream.writeStringUShortLength(i.Key);
								sdStream.writeLong(i.Value);
							}
						}
						catch
						{
						}

						App.wmscServer?.setSharedData("DiskFiles", sdStream.getBytes());
					}

					// After either branch has published, this server's own record is passed to
					// onReceivedSharedDataDiskFiles.
					var thisServer = App.serverGet(App.setting._serverId);
					App.wmscServer?.onReceivedSharedDataDiskFiles(thisServer);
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
			if (uploadCount > 0)
				return true;

			lock (contextMap)
			{
				// sync always sets a non-empty message, so in practice this is true while any
				// entry exists, until the worker's finally block removes it.
				return contextMap.Any((i) => (!i.Value.isSuccess && !i.Value.isFailed) || !string.IsNullOrEmpty(i.Value.message));
			}
		}

		/*
		동기화 파일을 비동기로 호출하고 추적하기 위한 함수.
		파일 동기화에 성공한 경우, 컨텍스트를 제거한다.

		@param diskKey 사라지면 관리 서버로 보내는 파일이 없으니까 DiskFiles.sync()를 호출하기 전에 항상 검사할 것.
		@param fileName 완전한 경로 포함
		*/
		public static void sync(long diskKey, string fileName)
		{
			// The call is ignored while any sync or upload is active, or while compacting or
			// merging runs. The caller gets no sign that it was refused.
			if (isBusy())
				return;
			else if (Import.vhdIsCompacting())
				return;
			else if (Import.vhdIsMerging())
				return;

			Context context;
			lock (contextMap)
			{
				// A second check, made under the lock: an existing entry for the same file that is
				// still pending, or still shows a message, blocks a new sync.
				if (contextMap.TryGetValue(fileName, out context) && ((!context.isSuccess && !context.isFailed) || !string.IsNullOrEmpty(context.message)))
					return;

				contextMap[fileName] = context = new Context { diskKey = diskKey, fileName = fileName, message = $"VHD 파일 동기화 대기 중... ({Path.GetFileName(fileName)})" };
			}

			new Thread(() =>
			{
				// Polls once a second. WritebackFiles.syncAndApply waits on DiskFiles.isBusy, so
				// from the moment this context exists it holds writeback back.
				while (true)
				{
					if (WritebackFiles.isBusy())
						context.message = "라이트백 동기화 및 적용을 기다리는 중...";
					else if (Import.vhdIsCompacting())
						context.message = "VHD 파일 용량 줄이기를 기다리는 중...";
					else if (Import.vhdIsMerging())
						context.message = "VHD 자식 디스크 병합을 기다리는 중...";
					else
						break;

					Thread.Sleep(1000);
				}

				try
				{
					var errorMessage = syncThread(context);
					if (errorMessage == null)
					{
						context.message = $"VHD 파일 동기화 성공 ({Path.GetFileName(fileName)})";
						context.isSuccess = true;
						// The sleeps keep the outcome message visible, and isBusy true, for 2 s
						// after success or 5 s after failure before the entry is removed.
						Thread.Sleep(2000);
					}
					else
					{
						context.message = $"VHD 파일 동기화 실패 ({Path.GetFileName(fileName)}) ({errorMessage})";
						context.isFailed = true;
						Thread.Sleep(5000);
					}
				}
				catch (Exception e)
				{
					context.message = $"VHD 파일 동기화 실패 ({Path.GetFileName(fileName)}) (0x{e.HResult:X8} {e.GetType()}: {e.Message})";
					context.isFailed = true;

					Import.writeLog($"Failed to sync a disk file! '{fileName}'" + Environment.NewLine + $"0x{e.HResult:X8} {e.GetType()}: {e.Message}" + Environment.NewLine + e.StackTrace);
					Thread.Sleep(5000);
				}
				finally
				{
					lock (contextMap)
					{
						// Removed in every outcome, which is what allows sync to be called for
						// this file again.
						contextMap.Remove(fileName);
					}
				}
			})
			{ IsBackground = true, Name = "_Sync " + fileName }.Start();
		}

		/*
		@return Error message or null
		*/
		private static string syncThread(Context context)
		{
			// Each text returned here becomes part of the failure message that sync shows.
			var thisServerId = App.setting?._serverId;
			if (thisServerId == null) return "서버 아이디가 없음";

			var store = App.store;
			if (store == null) return "매장 정보가 없음";

			var servers = store.serversDisk;
			if (servers == null) return "서버 목록 정보가 없음";

			// The server with the largest time wins, and on a tie this server wins. With times
			// A=100, this=100, B=90, this server is chosen and no download happens.
			Server syncServer = null;
			long syncTime = long.MinValue;

			foreach (var i in servers)
			{
				long fileTime = 0;
				// A server whose map is null, or lacks this name, is never chosen.
				if (i.live.diskFileTimeMap?.TryGetValue(context.fileName, out fileTime) == true)
				{
					if (syncServer == null || (syncTime < fileTime || (syncTime == fileTime && i._id == thisServerId)))
					{
						syncServer = i;
						syncTime = fileTime;
					}
				}
			}
			if (syncServer == null) return "동기화 파일을 받을 서버를 찾을 수 없음";
			if (syncServer._id == thisServerId) return null;

			var fileInfo = new wFileInfo(context.fileName);
			if (fileInfo.existsAndIsFile)
			{
				// A local file with exactly the winning time counts as in sync, without any
				// content comparison.
				if (fileInfo.lastWriteTimeUtc.Ticks == syncTime)
					return null;
			}

			var syncEp = App.wmscServer?.getSocketRemoteIpEndPoint(syncServer.socketId);
			if (syncEp == null) return "동기화 파일을 받을 서버 주소를 알 수 없음";

			long lastDownloadedSize = 0;

			// The download goes to a .tmp name and replaces context.fileName only after the
			// status, size and time checks pass.
			var httpRequestContext = new wHttpClientContext
			{
				downloadFileName = fileInfo.fileName + ".tmp",
				progressCallbackInterval = 500,
				progressCallback = (_, downloadedSize, totalSize) =>
				{
					// speed gets the bytes received since the previous callback.
					context.speed.update((int)(downloadedSize - lastDownloadedSize));
					lastDownloadedSize = downloadedSize;

					context.message = $"VHD 파일 동기화 중... ({Path.GetFileName(context.fileName)}) ({wCommon.byteSizeToString(downloadedSize)} / {wCommon.byteSizeToString(totalSize ?? 0)}) {context.speed}";
					Import.writeLog($"'{Path.GetFileName(context.fileName)}' Syncing... {context.message}");

					return true;
				}
			};

			// 디렉터리가 없으면 생성한다.
			try { Directory.CreateDirectory(Path.GetDirectoryName(httpRequestContext.downloadFileName)); } catch { }

			// Blocks this worker thread until the request finishes. The full path is URL-encoded
			// as a query value.
			var httpRequestTask = wHttpClient.request($"http://{syncEp.Address}:{PacketCommon.portNumberForServerHttp}/VhdFile?fileName={HttpUtility.UrlEncode(context.fileName)}", httpRequestContext);
			httpRequestTask.Wait();

			fileInfo = new wFileInfo(httpRequestContext.downloadFileName);

			if (httpRequestContext.responseStatusCode != System.Net.HttpStatusCode.OK)
			{
				try { File.Delete(httpRequestContext.downloadFileName); } catch { }
				return $"HTTP 오류 - {httpRequestContext.responseStatusCode}{Environment.NewLine}{App.exceptionToString(httpRequestContext.responseException)}".TrimEnd();
			}

			// The length on disk, as text, must equal the FileSize header exactly.
			if (fileInfo.length.ToString() != httpRequestContext.tryGetFirstResponseHeader("FileSize"))
			{
				try { File.Delete(httpRequestContext.downloadFileName); } catch { }
				return "HTTP 오류 - 파일 크기 다름";
			}

			if (!long.TryParse(httpRequestContext.tryGetFirstResponseHeader("LastWriteTimeUtc"), out long lastWriteTicks))
			{
				try { File.Delete(httpRequestContext.downloadFileName); } catch { }
				return "HTTP 오류 - 파일 수정 시각";
			}

			// Copying the sender's time onto the file lets the check against syncTime match next
			// time, so the same version is not downloaded again.
			fileInfo.lastWriteTimeUtc = new DateTime(lastWriteTicks, DateTimeKind.Utc);

			// Must reset the disk ahead of the data replacement, because it can cause serious troubles to the management server.
			// Why? Because when the data is replaced by syncing, the disk contains invalid data for a moment.
			// The management server's ETW Release Task can process the wrong data within the miliseconds (that is, does restore a wrong backup file).
			Import.vhdReset(unchecked((uint)context.diskKey));
			{
				// The old local copy is deleted, so the synced file replaces it.
				File.Delete(context.fileName);
				// Exceptions from Delete or Move are not caught here. They reach the catch in
				// sync, which marks the context failed and logs them.
				File.Move(httpRequestContext.downloadFileName, context.fileName);
			}

			Import.writeLog($"'{context.fileName}' Synced.");
			return null;
		}
	}
}
