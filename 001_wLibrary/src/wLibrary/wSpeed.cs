/*
 * Measures throughput over a sliding window of fixed time slots and reports how much of a
 * per-second limit is left. update adds amounts to an open slot and, after each interval, rotates
 * it into a ring buffer while keeping a running sum. getSpeed turns that sum into a per-second
 * rate, and getRemain subtracts the rate from the limit. update and reset serialize on a SpinLock.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace wLibrary {
	public class wSpeed {
		private long[] array;
		private long arraySum;
		private int currentArrayIndex;
		private int updateIntervalMs;
		private int lastArrayIndexTime;
		private long limit;
		private int seconds;
		private SpinLock spinLock;
		private long tempValue;

		public wSpeed(int seconds = 3, int updateIntervalMs = 100) {
			// The defaults, 3 seconds of 100 ms slots, give 30 slots; an updateIntervalMs above
			// 1000 makes the length zero.
			this.array = new long[seconds * (1000 / updateIntervalMs)];
			this.seconds = seconds;
			this.updateIntervalMs = updateIntervalMs;
			this.spinLock = new SpinLock();
		}

		public long getRemain() {
			if (this.limit == 0) {
				return long.MaxValue;
			}

			// Scales the rate by (n-1)/n, the closed slots' share, and deducts the open slot. With
			// limit 1000, speed 900, 30 slots and 50 pending: 1000 - 870 - 50 = 80. A zero limit
			// means unlimited.
			return Math.Max(0, this.limit - (this.getSpeed() * (this.array.Length - 1) / this.array.Length) - this.tempValue);
		}

		public long getSpeed() {
			// Divides the window sum by the window's length in seconds; 30 slots of 100 ms span 3
			// s, so a sum of 3000 gives 1000 per second.
			return this.arraySum / (this.array.Length / (1000 / this.updateIntervalMs));
		}

		private static int getTimerMs() {
			// Truncating to int wraps, but update uses only differences of these values, which
			// stay correct across the wrap under unchecked arithmetic.
			return (int)(Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency);
		}

		public void reset() {
			bool lockTaken = false;
			this.spinLock.Enter(ref lockTaken);

			for (int i = 0; i < this.array.Length; i++) {
				this.array[i] = 0;
			}

			this.arraySum = 0;
			this.currentArrayIndex = 0;
			this.lastArrayIndexTime = 0;
			this.tempValue = 0;

			this.spinLock.Exit();
		}

		public void setLimit(long limit) {
			this.limit = limit;
		}

		public void update(long value) {
			int now = getTimerMs();
			bool lockTaken = false;
			this.spinLock.Enter(ref lockTaken);

			// Zero marks that no slot has started yet; construction and reset both leave it there.
			if (this.lastArrayIndexTime == 0) {
				this.lastArrayIndexTime = now;
			}

			// Closes one slot per elapsed interval. After a long idle gap the loop writes the
			// pending amount and then zeros into the skipped slots, so stale counts expire.
			while (now - this.lastArrayIndexTime >= this.updateIntervalMs) {
				this.arraySum += this.tempValue - this.array[this.currentArrayIndex];
				this.array[this.currentArrayIndex] = this.tempValue;
				this.currentArrayIndex = (this.currentArrayIndex + 1) % this.array.Length;
				this.tempValue = 0;
				this.lastArrayIndexTime += this.updateIntervalMs;
			}

			this.tempValue += value;
			this.spinLock.Exit();
		}

		public override string ToString() {
			long currentSpeed = this.getSpeed();
			if (currentSpeed < 1024) {
				return $"{currentSpeed:N0} B/s";
			}
			if (currentSpeed < 1024 * 1024) {
				return $"{currentSpeed / 1024:N0} KB/s";
			}
			if (currentSpeed < 1024 * 1024 * 1024) {
				return $"{currentSpeed / 1024.0 / 1024.0:N1} MB/s";
			}
			return $"{currentSpeed / 1024.0 / 1024.0 / 1024.0:N2} GB/s";
		}
	}
}
