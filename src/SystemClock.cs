/*
 * Provides the runtime's monotonic clock from Stopwatch timestamps. GetTimestamp and Add produce
 * absolute deadlines in Stopwatch units, GetRemainingTime converts a deadline back to a TimeSpan,
 * and DelayUntilAsync awaits in a loop until that remaining time reaches zero. Both conversions
 * round up, and DelayUntilAsync only finishes normally once the deadline has passed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 指纹运行时内部单调时钟。
///
/// 所有超时判断统一使用 <see cref="Stopwatch"/> 产生的本机单调时间戳。
/// 长耗时步骤先计算并固定绝对截止时间，再进行等待，避免日志、暂停等动作
/// 将整体超时错误地延长。
/// </summary>
internal sealed class SystemClock : IClock
{
    #region 私有字段

    /// <summary>
    /// Stopwatch units per 100 ns TimeSpan tick; for example, a 10 MHz Stopwatch gives 1.0 and a 3
    /// MHz one gives 0.3.
    /// </summary>
    private static readonly double StopwatchTicksPerTimeSpanTick =
        (double)Stopwatch.Frequency / TimeSpan.TicksPerSecond;

    #endregion

    #region 公开方法

    /// <summary>
    /// 读取当前单调时间戳。
    /// </summary>
    public long GetTimestamp()
    {
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// 基于起始时间戳生成绝对截止时间。
    ///
    /// 不满一个 <see cref="Stopwatch"/> 刻度的剩余时间向上取整，
    /// 确保调用方不会把实际存在的耗时误判为“已耗尽”。
    /// </summary>
    public long Add(long timestamp, TimeSpan duration)
    {
        // With a ratio of 0.3, a one-tick duration becomes ceil(0.3) = 1 unit; an out-of-range
        // product or sum throws OverflowException.
        long addedUnits = checked((long)Math.Ceiling(
            duration.Ticks * StopwatchTicksPerTimeSpanTick));

        return checked(timestamp + addedUnits);
    }

    /// <summary>
    /// 计算距离截止时间还剩余的时间。
    /// </summary>
    public TimeSpan GetRemainingTime(long deadline)
    {
        long remainingTicks = deadline - Stopwatch.GetTimestamp();

        if (remainingTicks <= 0)
        {
            return TimeSpan.Zero;
        }

        // At 3 MHz, one remaining unit is 10,000,000 / 3,000,000 ≈ 3.33 ticks, which rounds up to
        // 4.
        long remainingTimeTicks = checked((long)Math.Ceiling(
            (remainingTicks * (double)TimeSpan.TicksPerSecond) / Stopwatch.Frequency));

        return TimeSpan.FromTicks(remainingTimeTicks);
    }

    /// <summary>
    /// 等待到绝对截止时间。
    ///
    /// 延时会循环重新检查剩余时间，防止线程池唤醒产生累积穿透。
    /// 传入已经过期的截止时间时立即返回。
    /// </summary>
    public async Task DelayUntilAsync(
        long deadline,
        CancellationToken cancellationToken)
    {
        var minimumDelay = TimeSpan.FromMilliseconds(1);
        var remaining = GetRemainingTime(deadline);

        while (remaining > TimeSpan.Zero)
        {
            // Task.Delay counts whole milliseconds, so a sub-millisecond remainder is raised to 1
            // ms to keep the loop from spinning; cancellation ends the wait with an exception.
            var delay = remaining < minimumDelay
                ? minimumDelay
                : remaining;

            await Task
                .Delay(delay, cancellationToken)
                .ConfigureAwait(false);

            remaining = GetRemainingTime(deadline);
        }
    }

    #endregion
}
