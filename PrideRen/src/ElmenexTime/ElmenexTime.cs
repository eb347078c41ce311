/*
 * Clock built on a Stopwatch: an offset in Stopwatch ticks is added to the elapsed ticks so that
 * readings count from the Unix epoch or from any stamp that is set. Each getter divides that same
 * sum by the ticks per unit, and each SetTime recomputes the offset against the current elapsed
 * count.
 */
using System;
using System.Diagnostics;
using Unity.IL2CPP.CompilerServices;

namespace PrideRen.ElmenexTime
{
	public sealed class ElmenexTime
	{
		public enum UnitOfTime { Microsecond, Millisecond, Second }
		public static readonly long Frequency;
		public static readonly long UnixEpoch;
		public static readonly long TicksPerMicrosecond;
		public static readonly long TicksPerMillisecond;

		private readonly Stopwatch timer;
		private long offset;

		public ElmenexTime() {
			this.timer = new Stopwatch();
			timer.Start();
			SetTime(DateTime.Now);
		}

		~ElmenexTime() {
			timer.Stop();
		}

		static ElmenexTime() {
			Frequency = Stopwatch.Frequency;
			var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			UnixEpoch = epoch.Ticks;
			// With a 10,000,000 Hz Stopwatch these give 10 ticks per microsecond and 10,000 per
			// millisecond.
			TicksPerMicrosecond = Frequency / 1000000;
			TicksPerMillisecond = Frequency / 1000;
		}

		/// <summary>
		/// Null checks are turned off; timer is readonly and assigned in the constructor.
		/// </summary>
		[Il2CppSetOption(Option.NullChecks, false)]
		public long GetTime() {
			return (timer.ElapsedTicks + offset) / Frequency;
		}

		[Il2CppSetOption(Option.NullChecks, false)]
		public long GetTimeInMicroseconds() {
			return (timer.ElapsedTicks + offset) / TicksPerMicrosecond;
		}

		[Il2CppSetOption(Option.NullChecks, false)]
		public long GetTimeInMillisecond() {
			return (timer.ElapsedTicks + offset) / TicksPerMillisecond;
		}

		/// <summary>
		/// DateTime ticks (100 ns each) are turned into microseconds, then into Stopwatch ticks.
		/// </summary>
		public void SetTime(DateTime dateTime) {
			offset = (dateTime.Ticks - UnixEpoch) / 10 * TicksPerMicrosecond - timer.ElapsedTicks;
		}

		public void SetTime(int unixTimeStamp, UnitOfTime unit = UnitOfTime.Second) {
			long epoch = unixTimeStamp;
			switch(unit) {
				case UnitOfTime.Microsecond:
					epoch *= TicksPerMicrosecond;
					break;
				case UnitOfTime.Millisecond:
					epoch *= TicksPerMillisecond;
					break;
				default:
					epoch *= Frequency;
					break;
			}

			// Subtracting the elapsed ticks makes elapsed plus offset equal the stamp right now;
			// 1500 ms at 10,000,000 Hz is 15,000,000 ticks, so GetTime then reads 1.
			offset = epoch - timer.ElapsedTicks;
		}
	}
}
