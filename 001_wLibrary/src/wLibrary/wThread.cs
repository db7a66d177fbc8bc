using System.Threading;

namespace wLibrary
{
	/// <summary>
	/// A named worker thread: begin once, then run again and again until it returns false or a stop
	/// is asked, then end. setEvent wakes a run that waits in waitEvent.
	/// </summary>
	public abstract class wThread
	{
		Thread thread;
		volatile bool stopPending;
		readonly wEvent runEvent = new wEvent(false);

		public void start(string name, bool isBackground = false)
		{
			stopPending = false;
			thread = new Thread(threadMain) { Name = name, IsBackground = isBackground };
			thread.Start();
		}

		public void stop(bool wait)
		{
			stopPending = true;
			setEvent();
			if(wait && thread != null && thread != Thread.CurrentThread)
			{
				thread.Join();
			}
		}

		public bool isRunning()
		{
			return thread?.IsAlive == true;
		}

		public bool isStopPending()
		{
			return stopPending;
		}

		public void setEvent()
		{
			runEvent.set();
		}

		public bool waitEvent(bool autoReset, int timeoutMs = -1)
		{
			return runEvent.wait(autoReset, timeoutMs);
		}

		protected virtual bool begin()
		{
			return true;
		}

		protected abstract bool run();

		protected virtual void end()
		{
		}

		void threadMain()
		{
			if(begin())
			{
				while(!stopPending && run())
				{
				}
			}

			end();
		}
	}
}
