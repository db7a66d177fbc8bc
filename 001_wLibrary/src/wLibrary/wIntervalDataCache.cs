/*
 * Caches one value and refreshes it through a caller-supplied getter at most once per interval in
 * milliseconds, timed by the monotonic Stopwatch clock. A non-blocking semaphore lets only one
 * caller refresh at a time; callers inside the interval, or arriving during a refresh, get the
 * current value at once.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace wLibrary
{
	public class wIntervalDataCache<T>
	{
		SemaphoreSlim getterLock = new SemaphoreSlim(1);
		T data;
		int lastGetTime;

		public T get(int interval, Func<T, T> getter)
		{
			var timerMs = getTimerMs();
			if(lastGetTime == 0 || timerMs - lastGetTime > interval)
			{
				if(getterLock.Wait(0))
				{
					try
					{
						// The getter receives the previous value. If it throws, the old value
						// stays, but the timestamp still advances, so the next attempt waits a
						// full interval.
						data = getter(data);
					}
					catch
					{

					}

					lastGetTime = timerMs;
					getterLock.Release();
				}
			}

			return data;
		}

		public async Task<T> getAsync(int interval, Func<T, Task<T>> getterAsync)
		{
			var timer = getTimerMs();
			if(lastGetTime == 0 || timer - lastGetTime > interval)
			{
				if(getterLock.Wait(0))
				{
					try
					{
						data = await getterAsync(data);
					}
					catch
					{

					}

					lastGetTime = timer;
					getterLock.Release();
				}
			}

			return data;
		}

		static int getTimerMs()
		{
			return (int)(Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency);
		}
	}
}
