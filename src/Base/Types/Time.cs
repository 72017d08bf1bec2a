/*
 * Values come from one Stopwatch started when the type is first used, so they never go backward
 * and ignore wall-clock changes. ToDateTimeOffset maps them back onto the UTC time read at that
 * start.
 */
using System;
using System.Diagnostics;

namespace Shared.Base.Types
{
    /// <summary>
    /// A moment on the program's monotonic clock: seconds since the program started.
    /// </summary>
    public readonly struct Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly DateTimeOffset Started = DateTimeOffset.UtcNow;

        public Time(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        public static Time GetTimeInSecondsSinceStart() => new(Clock.Elapsed.TotalSeconds);

        public DateTimeOffset ToDateTimeOffset() => Started.AddSeconds(Seconds);

        public static Time operator +(Time time, TimePassed passed) => new(time.Seconds + passed.Seconds);

        public static TimePassed operator -(Time later, Time earlier) => new(later.Seconds - earlier.Seconds);

        public static bool operator >=(Time left, Time right) => left.Seconds >= right.Seconds;

        public static bool operator <=(Time left, Time right) => left.Seconds <= right.Seconds;

        /// <summary>
        /// Rounds to at most three decimals; for example, 1.23456 prints as 1.235s.
        /// </summary>
        public override string ToString() => $"{Seconds:0.###}s";
    }
}
