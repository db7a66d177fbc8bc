using System;
using System.Diagnostics;

namespace wLibrary
{

	public static class wRunCommand
	{

		/// <summary>
		/// Runs a command line, or a script of several lines, through cmd.exe without a window and
		/// waits for it to end. The lines of a script run one after another whatever each one
		/// returns, as in a batch file. Each line the commands write to standard output or
		/// standard error goes to outputLineCallback.
		/// </summary>
		public static void run(string command, string workingDirectory = null, Action<string> outputLineCallback = null)
		{
			var lines = command.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			// /s with the whole text in quotes keeps the quotes inside the commands as they are.
			var startInfo = new ProcessStartInfo("cmd.exe", "/d /s /c \"" + string.Join(" & ", lines) + "\"")
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = workingDirectory ?? "",
			};
			using (var process = new Process() { StartInfo = startInfo })
			{
				// The two outputs are read on two threads; the lock hands the callback one line at a time.
				DataReceivedEventHandler onLine = (sender, e) => { if (e.Data != null) { lock (startInfo) { outputLineCallback?.Invoke(e.Data); } } };
				process.OutputDataReceived += onLine;
				process.ErrorDataReceived += onLine;
				process.Start();
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				// WaitForExit() without a timeout also waits until both outputs are read to the end.
				process.WaitForExit();
			}
		}

	}

}
