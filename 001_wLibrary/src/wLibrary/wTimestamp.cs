/*
 * Measures elapsed time from construction with a Stopwatch and converts tick counts to micro- or
 * milliseconds. Current values count from the construction tick. Delta values count from the tick
 * stored by the previous delta call and then move that mark forward, so getDelta and
 * getCurrentAndDelta share one lastCount. The Time struct pairs both readings with their unit and
 * formats them as clock text.
 */
using System.Diagnostics;

namespace wLibrary {
	public class wTimestamp {
		private Stopwatch stopwatch;

		private ulong frequency;
		private ulong initCount;
		private ulong lastCount;

		public wTimestamp() {
			this.stopwatch = Stopwatch.StartNew();
			this.frequency = (ulong)Stopwatch.Frequency;
			this.initCount = this.lastCount = (ulong)this.stopwatch.ElapsedTicks;
		}

		public Time getCurrentAndDeltaMicro() => this.getCurrentAndDelta(1000000);
		public Time getCurrentAndDeltaMilli() => this.getCurrentAndDelta(1000);

		public ulong getCurrentMicro() {
			return this.getCurrent(1000000);
		}

		public ulong getCurrentMilli() {
			return this.getCurrent(1000);
		}

		public ulong getDeltaMicro() {
			return this.getDelta(1000000);
		}

		public ulong getDeltaMilli() {
			return this.getDelta(1000);
		}

		/// <summary>
		/// Both values come from a single tick reading, so the current and delta values describe
		/// the same instant.
		/// </summary>
		private Time getCurrentAndDelta(uint multiplier) {
			ulong current = (ulong)this.stopwatch.ElapsedTicks;

			Time time;
			time.currentTime = this.toUnits(current - this.initCount, multiplier);
			time.deltaTime = this.toUnits(current - this.lastCount, multiplier);
			time.multiplier = multiplier;

			this.lastCount = current;

			return time;
		}

		private ulong getCurrent(uint multiplier) {
			return this.toUnits((ulong)(this.stopwatch.ElapsedTicks - (long)this.initCount), multiplier);
		}

		private ulong getDelta(uint multiplier) {
			ulong current = (ulong)this.stopwatch.ElapsedTicks;

			ulong delta = this.toUnits(current - this.lastCount, multiplier);

			this.lastCount = current;

			return delta;
		}

		private ulong toUnits(ulong ticks, uint multiplier) {
			// Whole seconds and the remaining ticks are scaled apart, so the product cannot overflow
			// ulong after long uptimes; the remainder keeps sub-unit precision, e.g. 15000 ticks at
			// 10 MHz give 1500 us.
			return ticks / this.frequency * multiplier + ticks % this.frequency * multiplier / this.frequency;
		}
		
		/// <summary>
		/// multiplier records the unit, 1000000 for microseconds or 1000 for milliseconds, and
		/// selects the format.
		/// </summary>
		public struct Time {
			public ulong currentTime;
			public ulong deltaTime;
			public uint multiplier;

			public override string ToString() {
				return this.toStringCurrentTime() + " " + this.toStringDeltaTime();
			}

			public string toStringCurrentTime() {
				ulong time = this.currentTime;

				// For example, 3723004005 us prints 01:02:03.004.005; hours do not wrap at 24 and
				// grow past two digits.
				if (this.multiplier == 1000000) {
					return $"{time / (60ul * 60 * 1000000):D2}:{time / (60ul * 1000000) % 60:D2}:{time / 1000000 % 60:D2}.{time / 1000 % 1000:D3}.{time % 1000:D3}";
				} else if (this.multiplier == 1000) {
					return $"{time / (60ul * 60 * 1000):D2}:{time / (60ul * 1000) % 60:D2}:{time / 1000 % 60:D2}.{time % 1000:D3}";
				} else {
					return "";
				}
			}

			/// <summary>
			/// Shows seconds to four digits, e.g. 1500 ms as 0001.500; any other multiplier prints
			/// an empty string.
			/// </summary>
			public string toStringDeltaTime() {
				ulong time = this.deltaTime;

				if (this.multiplier == 1000000) {
					return $"{time / 1000000:D4}.{time / 1000 % 1000:D3}.{time % 1000:D3}";
				} else if (this.multiplier == 1000) {
					return $"{time / 1000:D4}.{time % 1000:D3}";
				} else {
					return "";
				}
			}
		}
	}
}
