/*
 * Writes timestamped log lines to a dated file through a background thread. Callers format each
 * line, append its UTF-8 bytes to an in-memory queue under a lock, and signal the thread. In run,
 * the thread opens the day's file, drains the queue, records any dropped output, and closes the
 * file again. A single static instance is created by initialize or lazily by the first log call,
 * and flush blocks until the thread completes a pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace wLibrary
{
	public class wLogger : wThread
	{
		static wLogger logger;
		/// <summary>
		/// Queue cap in bytes (1 MiB). A line that would push the queue past it is dropped and
		/// flagged rather than written.
		/// </summary>
		protected const int bufferSize = 1048576;
		DateTime currentLogFileTime;
		FileStream fileStream;
		/// <summary>
		/// Set when a line is dropped; run appends a [Buffer Overflow] marker after draining and
		/// then clears it.
		/// </summary>
		bool isBufferOverflowed;
		/// <summary>
		/// Set by the flush caller and read by the logging thread, hence volatile.
		/// </summary>
		volatile bool isFlushing;
		wEvent flushEvent;
		string logFileName;
		string logPath;
		MemoryStream logQueue;
		bool printConsole;
		bool printDebug;
		wTimestamp timestamp;

		/// <summary>
		/// Any existing instance is flushed and stopped before it is replaced.
		/// </summary>
		public static void initialize(string logFileName = null, string logPath = null)
		{
			logger?._deinitialize();
			logger = new wLogger();
			logger._initialize(logFileName, logPath);
		}

		public static void deinitialize()
		{
			logger?._deinitialize();
			logger = null;
		}

		public static bool isInitialized()
		{
			return logger != null;
		}

		/// <summary>
		/// Both log overloads create a default logger on first use, so logging works without
		/// calling initialize.
		/// </summary>
		public static void log(Exception exception, string message = null)
		{
			if(logger == null)
			{
				initialize();
			}

			logger._log(exception, message);
		}

		public static void log(string message)
		{
			if(logger == null)
			{
				initialize();
			}

			logger._log(message);
		}

		/// <summary>
		/// Precondition for both setters: a logger exists, created by initialize or a log call.
		/// </summary>
		public static void setPrintConsole(bool value)
		{
			logger.printConsole = value;
		}

		public static void setPrintDebug(bool value)
		{
			logger.printDebug = value;
		}

		public void _initialize(string logFileName = null, string logPath = null)
		{
			// Defaults are the app domain name and a _logs folder under the base directory. A
			// trailing backslash is ensured because file names are appended directly.
			this.logFileName = logFileName ?? AppDomain.CurrentDomain.FriendlyName;
			this.logPath = logPath ?? $"{wCommon.baseDirectory}_logs\\";
			if(!this.logPath.EndsWith("\\"))
			{
				this.logPath += "\\";
			}

			currentLogFileTime = new DateTime();
			flushEvent = new wEvent(false);
			logQueue = new MemoryStream();
			printConsole = false;
			printDebug = true;
			timestamp = new wTimestamp();
			start(nameof(wLogger));
		}

		public void _deinitialize()
		{
			// Flushing before stop gets queued lines onto disk before the thread ends.
			flush();
			stop(true);
			flushEvent.Dispose();
			logQueue.Dispose();
		}

		public void flush()
		{
			isFlushing = true;
			setEvent();
			flushEvent.wait(true);
		}

		public void _log(Exception exception, string message = null)
		{
			if(exception == null)
			{
				return;
			}

			var exceptions = new List<Exception>();
			// Aggregates are flattened so each inner exception gets its own entry; an aggregate
			// with no inner exceptions is logged itself.
			if(exception is AggregateException aggregateException)
			{
				var innerExceptions = aggregateException.Flatten().InnerExceptions;
				if(innerExceptions.Count == 0)
				{
					exceptions.Add(aggregateException);
				}
				else
				{
					exceptions.AddRange(innerExceptions);
				}
			}
			else
			{
				exceptions.Add(exception);
			}

			foreach(var i in exceptions)
			{
				// Entry layout: optional message line, HRESULT as 8 hex digits, type name,
				// message, then stack trace.
				_log($"{(message == null ? "" : $"{message}{Environment.NewLine}")}0x{i.HResult:X8} {i.GetType()}: {i.Message}{Environment.NewLine}{i.StackTrace}");
			}
		}

		public void _log(string message)
		{
			if(message == null)
			{
				return;
			}

			var now = DateTime.Now;
			var deltaMicro = timestamp.getDeltaMicro();
			// Clamped so the seconds part fits four digits; e.g. 12345678 µs prints as
			// 0012.345.678, and the cap prints as 9999.999.999.
			if(deltaMicro > 9999999999)
			{
				deltaMicro = 9999999999;
			}

			var str = $"{now.Hour:D2}:{now.Minute:D2}:{now.Second:D2}.{now.Millisecond:D3} {deltaMicro / 1000000:D4}.{deltaMicro / 1000 % 1000:D3}.{deltaMicro % 1000:D3} {message}{Environment.NewLine}";
			if(printConsole)
			{
				try
				{
					Console.Write(str);
				}
				catch
				{
				}
			}

			if(printDebug)
			{
				try
				{
				}
				catch
				{
				}
			}

			var buffer = Encoding.UTF8.GetBytes(str);
#pragma warning disable CA1031 // Do not catch general exception types
			// The lock is shared with the drain in run, so a line is either queued whole or
			// dropped whole.
			lock(logQueue)
			{
				if(logQueue.Length + buffer.Length > bufferSize)
				{
					isBufferOverflowed = true;
				}
				else
				{
					logQueue.Write(buffer, 0, buffer.Length);
				}
			}
#pragma warning restore

			setEvent();
		}

		protected override bool begin()
		{
			// create log directory
			try
			{
				Directory.CreateDirectory(logPath);
			}
			catch
			{
			}

			return true;
		}

		protected override bool run()
		{
			waitEvent(true);

			// create log file
			var now = DateTime.Now;
			// close resets currentLogFileTime and fileStream, so in practice the file is reopened
			// on every pass. The day check picks the new dated file after midnight.
			if(fileStream == null || now.Day != currentLogFileTime.Day || now.Month != currentLogFileTime.Month || now.Year != currentLogFileTime.Year)
			{
				close();

				// Pattern: <logPath><logFileName> YYYY-MM-DD.log.
				var logFile = $"{logPath}{logFileName} {now.Year:D4}-{now.Month:D2}-{now.Day:D2}.log";
				try
				{
					// Append mode with shared read, write and delete lets other processes view or
					// remove the file while it is open.
					fileStream = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
				}
				catch
				{
				}

				if(fileStream != null)
				{
					try
					{
						// The UTF-8 byte order mark is written only to a new, empty file.
						if(fileStream.Length == 0)
						{
							// write encoding-signature
							writeFile(new byte[] { 0xEF, 0xBB, 0xBF });
						}
					}
					catch
					{
					}

					currentLogFileTime = now;
				}
			}

			// write log
			if(fileStream != null)
			{
				// Copying the queue and clearing it under the lock keeps writers blocked only
				// briefly. The loop repeats if lines arrive during the file write.
				while(logQueue.Length > 0)
				{
					byte[] buffer;
					lock(logQueue)
					{
						buffer = logQueue.ToArray();
						logQueue.SetLength(0);
					}

					writeFile(buffer);
				}

				if(isBufferOverflowed)
				{
					isBufferOverflowed = false;
					writeFile(Encoding.UTF8.GetBytes($"[Buffer Overflow]{Environment.NewLine}"));
				}

				close();
			}

			// Releases a waiting flush once this pass is done. If the file could not be opened,
			// the queue is kept for a later pass.
			if(isFlushing)
			{
				isFlushing = false;
				flushEvent.set();
			}

			return true;
		}

		protected override void end()
		{
			close();
		}

		/// <summary>
		/// Also resets currentLogFileTime so the next pass opens a file again.
		/// </summary>
		protected void close()
		{
			if(fileStream == null)
			{
				return;
			}

			try
			{
				fileStream.Close();
			}
			catch
			{
			}

			try
			{
				fileStream.Dispose();
			}
			catch
			{
			}

			fileStream = null;
			currentLogFileTime = new DateTime();
		}

		/// <summary>
		/// A null stream writes nothing; write errors are swallowed.
		/// </summary>
		protected void writeFile(byte[] buffer)
		{
			try
			{
				fileStream?.Write(buffer, 0, buffer.Length);
			}
			catch
			{
			}
		}
	}
}
