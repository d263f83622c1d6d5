/*
 * Measures command deadlines in Stopwatch timestamp units. A deadline is a timestamp plus a
 * duration converted to those units, the remaining time is converted back to a TimeSpan, and
 * DelayUntilAsync waits until the deadline passes. The interface lets callers swap in another
 * clock with the same contract.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint
{
    internal interface IFingerprintCommandClock
    {
        long GetTimestamp();
        long Add(long timestamp, TimeSpan duration);
        TimeSpan GetRemainingTime(long deadline);
        Task DelayUntilAsync(long deadline, CancellationToken cancellationToken);
    }

    internal sealed class FingerprintStopwatchCommandClock: IFingerprintCommandClock
    {
        /// <summary>
        /// Converts TimeSpan ticks to Stopwatch units; if Frequency were 1,000,000, this factor
        /// would be 0.1, so 1 ms (10,000 ticks) becomes 1,000 units.
        /// </summary>
        private static readonly double s_TimestampPerTick = Stopwatch.Frequency / (double)TimeSpan.TicksPerSecond;

        public long GetTimestamp()
        {
            return Stopwatch.GetTimestamp();
        }

        public long Add(long timestamp, TimeSpan duration)
        {
            // Rounding up means the deadline never comes early; checked makes an overflowing
            // duration or sum throw OverflowException instead of wrapping.
            long timestampDuration = checked( (long)Math.Ceiling( duration.Ticks * s_TimestampPerTick ) );
            return checked( timestamp + timestampDuration );
        }

        public TimeSpan GetRemainingTime(long deadline)
        {
            long remaining = deadline - Stopwatch.GetTimestamp();
            if (remaining <= 0)
            {
                return TimeSpan.Zero;
            }

            // Rounds up, so the result is never zero while time remains; at Frequency 1,000,000,
            // 15 units left gives 150 ticks.
            long remainingTicks = checked(
                (long)Math.Ceiling( remaining * (double)TimeSpan.TicksPerSecond / Stopwatch.Frequency ) );
            return TimeSpan.FromTicks( remainingTicks );
        }

        public async Task DelayUntilAsync(long deadline, CancellationToken cancellationToken)
        {
            var minimumDelay = TimeSpan.FromMilliseconds( 1 );
            TimeSpan remaining = GetRemainingTime( deadline );
            while (remaining > TimeSpan.Zero)
            {
                // Waits at least 1 ms per round, then measures again, looping until the Stopwatch
                // shows the deadline has passed; cancellation surfaces as the exception from
                // Task.Delay.
                TimeSpan delay = remaining < minimumDelay ? minimumDelay : remaining;
                await Task.Delay( delay, cancellationToken ).ConfigureAwait( continueOnCapturedContext: false );
                remaining = GetRemainingTime( deadline );
            }
        }
    }
}
