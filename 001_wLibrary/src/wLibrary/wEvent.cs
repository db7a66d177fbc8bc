using System;
using System.Threading;

namespace wLibrary
{
	/// <summary>
	/// A waitable signal; wait(true) clears it again after it was seen.
	/// </summary>
	public class wEvent : IDisposable
	{
		ManualResetEvent handle;

		public wEvent(bool initialState)
		{
			handle = new ManualResetEvent(initialState);
		}

		public void set()
		{
			handle.Set();
		}

		public bool wait(bool autoReset, int timeoutMs = -1)
		{
			var signaled = handle.WaitOne(timeoutMs);
			if(signaled && autoReset)
			{
				handle.Reset();
			}

			return signaled;
		}

		public void Dispose()
		{
			handle.Dispose();
		}
	}
}
