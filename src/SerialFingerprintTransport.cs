/*
 * Adapts a SerialDevice to the fingerprint transport contract. OpenAsync, CloseAsync and Dispose
 * are serialized by one semaphore. OpenAsync replaces any earlier device, attaches its listeners,
 * starts it and waits for its first connected or error event before returning. Device callbacks
 * compare their device with currentSerial, so events from a replaced device are dropped. The rest
 * are relayed through one EventDispatcher whose subscribers persist across device replacement
 * until Dispose clears them. WriteAsync takes no lock and hands data to whichever device is
 * current.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Serial;

/// <summary>
/// <see cref="SerialDevice"/> 的指纹协议适配器。
///
/// 转发连接、断开、接收和错误事件，
/// 并通过 <see cref="SerialDevice"/> 的发送队列写入数据。
/// </summary>
internal sealed class SerialFingerprintTransport : IFingerprintTransport
{
    #region 私有字段

    private readonly Func<SerialDeviceOptions, SerialDevice> createSerial;
    private readonly EventDispatcher eventSource = new EventDispatcher();
    /// <summary>
    /// Admits one of OpenAsync, CloseAsync or the non-worker-thread Dispose path at a time.
    /// </summary>
    private readonly SemaphoreSlim lifecycleGate = new SemaphoreSlim(1, 1);

    private SerialDevice currentSerial;
    private SerialDeviceOptions currentOptions;
    private volatile bool isDisposed;
    /// <summary>
    /// Set only on a connect, and read-and-cleared on disconnect, so Closed follows an Opened and
    /// fires at most once per connection.
    /// </summary>
    private volatile bool notifyClosedOnDisconnect;
    /// <summary>
    /// Non-null only while OpenAsync is waiting, so Dispose can cancel that wait.
    /// </summary>
    private TaskCompletionSource<bool> openCompletion;

    #endregion

    #region 构造方法

    public SerialFingerprintTransport()
        : this(options => new SerialDevice(options))
    {
    }

    /// <summary>
    /// Takes the device factory, so a different SerialDevice construction can be supplied; a null
    /// factory is rejected.
    /// </summary>
    internal SerialFingerprintTransport(
        Func<SerialDeviceOptions, SerialDevice> createSerial)
    {
        this.createSerial = createSerial
            ?? throw new ArgumentNullException(nameof(createSerial));
    }

    #endregion

    #region 公开属性

    public bool IsOpen => !isDisposed && currentSerial != null && currentSerial.IsConnected;

    #endregion

    #region 公开事件

    /// <summary>
    /// Subscriptions are stored in eventSource, not on a device, so they stay attached when
    /// OpenAsync swaps devices.
    /// </summary>
    public event Action<byte[]> DataReceived
    {
        add => eventSource.AddDataReceivedHandler(value);
        remove => eventSource.RemoveDataReceivedHandler(value);
    }

    public event Action<Exception> ErrorOccurred
    {
        add => eventSource.AddErrorHandler(value);
        remove => eventSource.RemoveErrorHandler(value);
    }

    public event Action Opened
    {
        add => eventSource.AddOpenedHandler(value);
        remove => eventSource.RemoveOpenedHandler(value);
    }

    public event Action Closed
    {
        add => eventSource.AddClosedHandler(value);
        remove => eventSource.RemoveClosedHandler(value);
    }

    #endregion

    #region 公开方法

    public async Task OpenAsync(
        SerialDeviceOptions options,
        CancellationToken cancellationToken)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));
        // The validated options are what gets stored in currentOptions and compared on the next
        // open.
        options = options.CopyValidated();

        await lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(
                    nameof(SerialFingerprintTransport));
            }

            // An open transport with equal options makes this call a no-op; different options
            // throw instead of reopening.
            if (IsOpen)
            {
                if (!IsSameOptions(options))
                {
                    throw new InvalidOperationException(
                        "串口已使用不同配置打开。");
                }

                return;
            }

            var staleSerial = currentSerial;
            // Cleared before the old device is disposed, so its callbacks fail the ReferenceEquals
            // checks and raise nothing.
            currentSerial = null;

            if (staleSerial != null)
            {
                await Task
                    .Run(staleSerial.Dispose)
                    .ConfigureAwait(false);
            }

            var serial = createSerial(options);
            currentSerial = serial;
            currentOptions = options;
            // RunContinuationsAsynchronously keeps the awaiting OpenAsync from resuming inside the
            // device callback that completes it.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            openCompletion = completion;
            // A Dispose that came before openCompletion was stored could not cancel it.
            if (isDisposed) completion.TrySetCanceled();

            // Opened is raised before OpenAsync returns. A connect that arrives after a
            // cancellation of the pending open, Dispose or replacement is ignored, and the
            // completion is left to those paths; a reconnect after a finished open is not.
            serial.OnConnected.AddListener(_ =>
            {
                if (isDisposed || (cancellationToken.IsCancellationRequested && !completion.Task.IsCompletedSuccessfully) ||
                    !ReferenceEquals(currentSerial, serial)) return;
                notifyClosedOnDisconnect = true;
                eventSource.RaiseOpened();
                completion.TrySetResult(true);
            });

            serial.OnDataReceived.AddListener(received =>
            {
                if (IsOpen && ReferenceEquals(currentSerial, serial))
                {
                    eventSource.RaiseDataReceived(received.Data);
                }
            });

            // Any error completes a pending open with that exception; once the open has finished,
            // TrySetException does nothing and the error is only forwarded.
            serial.OnError.AddListener(error =>
            {
                completion.TrySetException(error.Exception);
                if (!isDisposed && ReferenceEquals(currentSerial, serial))
                {
                    eventSource.RaiseError(error.Exception);
                }
            });

            serial.OnDisconnected.AddListener(_ =>
            {
                if (!ReferenceEquals(currentSerial, serial)) return;
                var notify = notifyClosedOnDisconnect;
                notifyClosedOnDisconnect = false;
                if (notify && !isDisposed) eventSource.RaiseClosed();
            });

            using (cancellationToken.Register(() => completion.TrySetCanceled()))
            {
                // Started only after all four listeners are attached, so an early connect or error
                // is not missed.
                serial.Start();

                try
                {
                    await completion.Task.ConfigureAwait(false);
                    // Covers a token that is cancelled just after the connect completed the task
                    // successfully.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (isDisposed || !serial.IsConnected)
                    {
                        throw new InvalidOperationException("串口在打开期间已关闭。");
                    }
                }
                catch
                {
                    // On failure or cancellation, the new device is disposed on the thread pool
                    // and the Closed flag is reset before the exception propagates; currentSerial
                    // still refers to that device.
                    await Task.Run(serial.Dispose).ConfigureAwait(false);
                    notifyClosedOnDisconnect = false;
                    throw;
                }
            }
        }
        finally
        {
            // Cleared before the gate is released, so a later Dispose cannot cancel a completion
            // that no longer belongs to a pending open.
            openCompletion = null;
            lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Stops the current device without disposing or clearing it, then clears the flag so a
    /// disconnect reported after Stop returns raises no Closed. With no device, it only clears the
    /// flag.
    /// </summary>
    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        await lifecycleGate
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            var serial = currentSerial;

            if (serial != null)
            {
                await Task
                    .Run(serial.Stop)
                    .ConfigureAwait(false);
            }

            notifyClosedOnDisconnect = false;
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    public Task WriteAsync(
        byte[] data,
        CancellationToken cancellationToken)
    {
        return WriteAsync(data, cancellationToken, null);
    }

    /// <summary>
    /// Reads currentSerial once without the gate, so the write goes to the device seen at call
    /// time; onWriteStarted is passed to EnqueueSend unchanged.
    /// </summary>
    public async Task WriteAsync(byte[] data, CancellationToken cancellationToken, Action onWriteStarted)
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(
                nameof(SerialFingerprintTransport));
        }

        var serial = currentSerial;

        if (!IsOpen || serial == null)
        {
            throw new InvalidOperationException("串口当前未打开。");
        }

        await serial
            .EnqueueSend(data, cancellationToken, onWriteStarted)
            .ConfigureAwait(false);
        // Reports cancellation to the caller even when the token is cancelled after the enqueue
        // finished.
        cancellationToken.ThrowIfCancellationRequested();
    }

    public void Dispose()
    {
        // These flags are set before anything else, so callbacks running concurrently stop
        // forwarding events.
        isDisposed = true;
        notifyClosedOnDisconnect = false;
        openCompletion?.TrySetCanceled();
        var serial = currentSerial;

        // On the device's own worker thread, the device is disposed without waiting on
        // lifecycleGate; other callers block until any running open or close releases it.
        if (serial != null && serial.IsWorkerThread)
        {
            serial.Dispose();
            eventSource.ClearHandlers();
            return;
        }

        lifecycleGate.Wait();

        try
        {
            currentSerial?.Dispose();
            eventSource.ClearHandlers();
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Port names compare case-insensitively and every other setting compares exactly; with no
    /// stored options the result is false.
    /// </summary>
    private bool IsSameOptions(SerialDeviceOptions options)
    {
        return currentOptions != null &&
               StringComparer.OrdinalIgnoreCase.Equals(currentOptions.PortName, options.PortName) &&
               currentOptions.BaudRate == options.BaudRate &&
               currentOptions.DataBits == options.DataBits &&
               currentOptions.StopBits == options.StopBits &&
               currentOptions.ReadTimeout == options.ReadTimeout &&
               currentOptions.WriteTimeout == options.WriteTimeout &&
               currentOptions.ReceiveBufferSize == options.ReceiveBufferSize &&
               currentOptions.DtrEnable == options.DtrEnable &&
               currentOptions.RtsEnable == options.RtsEnable &&
               currentOptions.Parity == options.Parity &&
               currentOptions.Handshake == options.Handshake &&
               currentOptions.ReadPollInterval == options.ReadPollInterval &&
               currentOptions.AutoReconnect == options.AutoReconnect &&
               currentOptions.ReconnectInterval == options.ReconnectInterval &&
               currentOptions.MaxPendingSendCount == options.MaxPendingSendCount;
    }

    #endregion
}
