/*
 * Declares the two abstractions the runtime works through. One is a monotonic clock measured in
 * opaque timestamps. The other is a transport that opens, closes and writes to a link and reports
 * received bytes, errors, opening and closing as events; SystemClock and
 * SerialFingerprintTransport implement them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Serial;

/// <summary>
/// 指纹运行时内部使用的单调时钟抽象。
///
/// 截止时间是绝对时间戳，调用方负责跨越
/// 发送、接收和重试边界传递同一个值。
/// </summary>
internal interface IClock
{
    /// <summary>
    /// Timestamps are meaningful only relative to each other and to deadlines built with Add, not
    /// as wall-clock time.
    /// </summary>
    long GetTimestamp();

    long Add(long timestamp, TimeSpan duration);

    /// <summary>
    /// Never negative in SystemClock: a deadline that has passed yields TimeSpan.Zero.
    /// </summary>
    TimeSpan GetRemainingTime(long deadline);

    Task DelayUntilAsync(long deadline, CancellationToken cancellationToken);
}

/// <summary>
/// 串口等底层链路的内部抽象。
/// </summary>
internal interface IFingerprintTransport : IDisposable
{
    /// <summary>
    /// 底层链路当前是否已打开。
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// 接收到数据时触发。
    /// </summary>
    event Action<byte[]> DataReceived;

    /// <summary>
    /// 报告传输错误。
    /// </summary>
    event Action<Exception> ErrorOccurred;

    /// <summary>
    /// 底层链路打开通知。
    /// </summary>
    event Action Opened;

    /// <summary>
    /// 底层链路断开通知。
    /// </summary>
    event Action Closed;

    /// <summary>
    /// 异步打开串口。
    /// </summary>
    Task OpenAsync(SerialDeviceOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// 异步关闭串口。
    /// </summary>
    Task CloseAsync(CancellationToken cancellationToken);

    /// <summary>
    /// 写入一个完整数据包。
    /// </summary>
    Task WriteAsync(byte[] data, CancellationToken cancellationToken);

    /// <summary>
    /// 写入一个完整数据包，并在传输层开始写入时调用回调。
    /// </summary>
    /// <param name="data">字节。</param>
    /// <param name="cancellationToken">取消。</param>
    /// <param name="onWriteStarted">开始写入回调。</param>
    /// <returns>任务。</returns>
    Task WriteAsync(byte[] data, CancellationToken cancellationToken, Action onWriteStarted);
}
