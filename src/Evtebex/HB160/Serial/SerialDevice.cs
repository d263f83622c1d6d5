/*
 * Runs one serial connection on a single background thread that opens a transport, alternates
 * between draining the send queue and reading, and after a failure closes, waits and reopens.
 * Calls from other threads only change flags under gate, enqueue SendRequest objects and set
 * wakeSignal, so the worker is the only code that touches the transport. State changes are
 * computed under the lock by ChangeState and published after it is released, and every event goes
 * through DispatchCallback, which can hand it to CallbackDispatcher. Stop and Dispose set
 * stopRequested, cancel queued sends and join the worker unless they are called on it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Serial
{
    /// <summary>
    /// 封装单个串口的打开、读取、写入、断开识别和受控关闭。
    /// 全部真实串口 IO 都由唯一的后台 Worker 执行，Unity UI 线程不访问 SerialPort。
    /// </summary>
    public sealed class SerialDevice : IDisposable
    {
        /// <summary>
        /// gate guards state, worker, stopRequested, disposed, signalDisposed and
        /// lastReportedError, and keeps each enqueue or dequeue paired with its counter update.
        /// </summary>
        private readonly object gate = new object();
        private readonly SerialDeviceOptions options;
        /// <summary>
        /// Called once per connection attempt, so every reconnect works with a new transport
        /// instance.
        /// </summary>
        private readonly Func<ISerialPortAdapter> adapterFactory;
        private readonly string deviceId;
        /// <summary>
        /// pendingSendCount mirrors the queue length so MaxPendingSendCount can be checked without
        /// counting the queue; it rises after each enqueue, falls after each dequeue and is zeroed
        /// when the queue is cancelled.
        /// </summary>
        private readonly ConcurrentQueue<SendRequest> pendingSends = new ConcurrentQueue<SendRequest>();
        /// <summary>
        /// Set whenever a send is queued or a stop is requested, cutting short the worker's idle
        /// wait and its reconnect delay.
        /// </summary>
        private readonly AutoResetEvent wakeSignal = new AutoResetEvent(false);
        private readonly ListenerEvent<SerialConnectionEventArgs> listenerConnected = new ListenerEvent<SerialConnectionEventArgs>();
        private readonly ListenerEvent<SerialConnectionEventArgs> listenerDisconnected = new ListenerEvent<SerialConnectionEventArgs>();
        private readonly ListenerEvent<SerialStateChangedEventArgs> listenerStateChanged = new ListenerEvent<SerialStateChangedEventArgs>();
        private readonly ListenerEvent<SerialDataReceivedEventArgs> listenerDataReceived = new ListenerEvent<SerialDataReceivedEventArgs>();
        private readonly ListenerEvent<SerialDataSentEventArgs> listenerDataSent = new ListenerEvent<SerialDataSentEventArgs>();
        private readonly ListenerEvent<SerialErrorEventArgs> listenerError = new ListenerEvent<SerialErrorEventArgs>();
        /// <summary>
        /// Non-null while a worker thread runs; the worker clears it at the end of its finally
        /// block, which lets Start create a new one afterwards.
        /// </summary>
        private Thread worker;
        private bool stopRequested;
        private bool disposed;
        /// <summary>
        /// Set once the wait handle is disposed, so later Set calls are skipped and the handle is
        /// released only once.
        /// </summary>
        private bool signalDisposed;
        private int pendingSendCount;
        /// <summary>
        /// Marker of the last reported error, used to suppress repeats; cleared on a successful
        /// open, on Stop and on Dispose so the same failure can be reported again.
        /// </summary>
        private string lastReportedError;
        private SerialDeviceState state = SerialDeviceState.Disconnected;
        /// <summary>
        /// 创建使用真实 SerialPort 的设备实例。
        /// SerialPort 会在调用 Start 或 Open 后由 Worker 线程独占创建和释放。
        /// </summary>
        public SerialDevice(SerialDeviceOptions options)
            : this(string.Empty, options)
        {
        }

        /// <summary>
        /// 使用设备标识和 SerialDeviceOptions 创建设备实例；新实例初始状态为 Disconnected。
        /// </summary>
        public SerialDevice(string deviceId, SerialDeviceOptions options)
        {
            this.deviceId = deviceId ?? string.Empty;
            // The options are copied and validated once, so bad settings throw here and later
            // edits to the caller's object do not reach the worker.
            this.options = (options ?? throw new ArgumentNullException(nameof(options))).CopyValidated();
            // The factory captures the validated copy, so each transport opens with those
            // settings.
            adapterFactory = () => new SerialPortTransport(this.options);
            ConfigureListenerErrorHandlers();
        }

        // 通过此构造注入适配器工厂，不创建真实 SerialPort。
        internal SerialDevice(SerialDeviceOptions options, Func<ISerialPortAdapter> adapterFactory)
        {
            this.options = (options ?? throw new ArgumentNullException(nameof(options))).CopyValidated();
            this.adapterFactory = adapterFactory ?? throw new ArgumentNullException(nameof(adapterFactory));
            deviceId = string.Empty;
            ConfigureListenerErrorHandlers();
        }

        /// <summary>
        /// 当前线程是否为本设备的后台 Worker 线程。
        /// </summary>
        internal bool IsWorkerThread => Thread.CurrentThread == worker;

        /// <summary>
        /// 当前设备状态；读取和状态变更使用相同锁保护。
        /// </summary>
        public SerialDeviceState State
        {
            get
            {
                lock (gate)
                {
                    return state;
                }
            }
        }

        /// <summary>
        /// 设备是否已进入 Connected 状态。
        /// </summary>
        public bool IsConnected => State == SerialDeviceState.Connected;

        /// <summary>
        /// 可选的安全切线程入口。设置后，公开事件会通过它请求投递；Serial 层内部不依赖 Unity。
        /// </summary>
        public Action<Action> CallbackDispatcher { get; set; }

        /// <summary>
        /// 设备成功打开后触发的安全事件通道。
        /// </summary>
        public IListenerEvent<SerialConnectionEventArgs> OnConnected => listenerConnected;

        /// <summary>
        /// 设备就绪被清除或 Worker 关闭时触发的安全事件通道。
        /// </summary>
        public IListenerEvent<SerialConnectionEventArgs> OnDisconnected => listenerDisconnected;

        /// <summary>
        /// 设备状态发生变化时触发的安全事件通道。
        /// </summary>
        public IListenerEvent<SerialStateChangedEventArgs> OnStateChanged => listenerStateChanged;

        /// <summary>
        /// 收到一段非空底层数据后触发的安全事件通道。
        /// </summary>
        public IListenerEvent<SerialDataReceivedEventArgs> OnDataReceived => listenerDataReceived;

        /// <summary>
        /// 当前实例的底层适配器成功完成一次写入后触发的安全事件通道。
        /// </summary>
        public IListenerEvent<SerialDataSentEventArgs> OnDataSent => listenerDataSent;

        /// <summary>
        /// 发生可诊断错误时触发的安全事件通道。
        /// </summary>
        public IListenerEvent<SerialErrorEventArgs> OnError => listenerError;

        /// <summary>
        /// 启动后台闭环。调用多次是幂等的；Disposed 后会抛出 ObjectDisposedException。
        /// </summary>
        public void Start()
        {
            lock (gate)
            {
                ThrowIfDisposed();
                // A running worker makes this call a no-op; once the worker has exited and cleared
                // the field, Start launches a fresh one.
                if (worker != null)
                    return;

                // An earlier Stop leaves stopRequested set, and without this reset the new worker
                // would exit on its first check.
                stopRequested = false;
                // A background thread, so a device that is never stopped does not keep the process
                // alive.
                worker = new Thread(WorkerLoop)
                {
                    IsBackground = true,
                    Name = "Evtebex.HB160.Serial.SerialDevice"
                };
                worker.Start();
            }
        }

        /// <summary>
        /// Start 的命令式别名，便于应用代码表达“打开并进入连接管理”的意图。
        /// </summary>
        public void Open() => Start();

        /// <summary>
        /// 请求后台 Worker 安全关闭并取消排队中的发送，随后等待 Worker 结束。
        /// 如果在 Worker 线程的事件回调中发起停止，只请求退出，
        /// 不等待当前 Worker 自己结束，避免回调线程自锁。
        /// </summary>
        public void Stop()
        {
            Thread currentWorker;
            SerialStateChangedEventArgs stateChange;
            lock (gate)
            {
                stopRequested = true;
                // Queued sends are cancelled under the lock, so their tasks complete as cancelled
                // instead of waiting on a worker that is leaving.
                CancelPendingSends();
                lastReportedError = null;
                currentWorker = worker;
                if (currentWorker == null)
                {
                    // 线程已结束但状态仍可能需要从 Closing/Connected 清理。
                    stateChange = ChangeState(disposed
                        ? SerialDeviceState.Disposed
                        : SerialDeviceState.Disconnected);
                }
                else
                {
                    // A worker that has already settled at Disconnected is left alone; otherwise
                    // Closing is published now and the worker's finally block later moves the
                    // state to Disconnected.
                    stateChange = state == SerialDeviceState.Disconnected || state == SerialDeviceState.Disposed
                        ? null
                        : ChangeState(SerialDeviceState.Closing);
                    // Waking the worker ends a reconnect wait or a one-millisecond idle wait
                    // early; once the handle is disposed it is no longer touched.
                    if (!signalDisposed)
                        wakeSignal.Set();
                }
            }

            PublishStateChange(stateChange);
            // Joining from the worker's own thread would wait forever, so a Stop from a callback
            // on that thread only requests exit.
            if (currentWorker != Thread.CurrentThread)
                currentWorker?.Join();
        }

        /// <summary>
        /// 非阻塞尝试排队发送。操作会复制调用者数组；Worker 未运行、设备已停止/Disposed、
        /// 达到 MaxPendingSendCount 或 data 无效时返回 false，不阻塞 UnityMainThread。
        /// </summary>
        public bool TrySend(byte[] data)
        {
            // Invalid input returns false instead of throwing, unlike SendAsync.
            if (data == null || data.Length == 0)
                return false;

            // The copy is made before taking the lock, so changes the caller makes to data after
            // the call do not alter what is written.
            var payload = (byte[])data.Clone();
            lock (gate)
            {
                if (stopRequested || disposed || worker == null)
                    return false;
                // With the default limit of 256, a 257th queued request is refused until the
                // worker dequeues one.
                if (Volatile.Read(ref pendingSendCount) >= options.MaxPendingSendCount)
                    return false;

                // No token and no callback, and the task is never returned, so only the worker's
                // write or a queue cancellation ends this request.
                pendingSends.Enqueue(new SendRequest(payload, CancellationToken.None, null));
                Interlocked.Increment(ref pendingSendCount);
                wakeSignal.Set();
                return true;
            }
        }

        /// <summary>
        /// 异步发送一段字节。数据会被复制；已取消时返回已取消的 Task，Worker 未运行或队列已满时
        /// 抛出 InvalidOperationException。Task 在底层写入成功、失败或取消时完成。
        /// </summary>
        public Task SendAsync(byte[] data, CancellationToken cancellationToken = default) =>
            EnqueueSend(data, cancellationToken, null);

        /// <summary>
        /// Shared by SendAsync and internal callers; onWriteStarted is only stored on the request
        /// here.
        /// </summary>
        internal Task EnqueueSend(byte[] data, CancellationToken cancellationToken, Action onWriteStarted)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length == 0)
                throw new ArgumentException("发送数据不能为空。", nameof(data));
            // A token that is already cancelled returns before the lock, so no queue slot is
            // taken.
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled(cancellationToken);

            lock (gate)
            {
                ThrowIfDisposed();
                if (stopRequested || worker == null)
                    throw new InvalidOperationException("Serial Worker 未运行。");
                // Unlike TrySend, a stopped worker or a full queue throws
                // InvalidOperationException, and a disposed device throws ObjectDisposedException.
                if (pendingSendCount >= options.MaxPendingSendCount)
                    throw new InvalidOperationException("Serial 发送队列已满。");

                var operation = new SendRequest((byte[])data.Clone(), cancellationToken, onWriteStarted);
                pendingSends.Enqueue(operation);
                Interlocked.Increment(ref pendingSendCount);
                wakeSignal.Set();
                // The task completes when the worker writes or fails the request, or as cancelled
                // when the token fires first or Stop, Dispose or a disconnect cancels the queue.
                return operation.completion.Task;
            }
        }

        /// <summary>
        /// 非阻塞发送字符串，encoding 为空时使用 UTF-8 编码。
        /// </summary>
        public bool TrySendString(string text, Encoding encoding = null) =>
            text != null && TrySend(SerialDataConverter.StringToBytes(text, encoding));

        /// <summary>
        /// 非阻塞发送空格分隔的 Hex 文本，底层复用 SerialDataConverter 和 TrySend。
        /// </summary>
        public bool TrySendHex(string hex) =>
            SerialDataConverter.TryHexToBytes(hex, out var data) && TrySend(data);

        /// <summary>
        /// 同步停止后台并释放后台线程启动的 SerialPort；释放后状态固定为 Disposed。
        /// 内部等待句柄在 Worker 结束后只释放一次。
        /// </summary>
        public void Dispose()
        {
            Thread currentWorker;
            SerialStateChangedEventArgs stateChange;
            var workerNeverStarted = false;
            lock (gate)
            {
                // disposed is set first, so every later IsThreadStopRequested check returns true
                // and ReportError stays silent.
                disposed = true;
                stopRequested = true;
                CancelPendingSends();
                lastReportedError = null;
                currentWorker = worker;
                if (currentWorker == null)
                {
                    // A worker that never started leaves no one else to release the wait handle,
                    // so it is disposed right after publishing.
                    stateChange = ChangeState(SerialDeviceState.Disposed);
                    workerNeverStarted = true;
                }
                else
                {
                    // A worker already at Disconnected may be about to exit, so Disposed is set
                    // now; otherwise Closing is published and the worker's finally block sets
                    // Disposed.
                    stateChange = state == SerialDeviceState.Disconnected || state == SerialDeviceState.Disposed
                        ? ChangeState(SerialDeviceState.Disposed)
                        : ChangeState(SerialDeviceState.Closing);
                    if (!signalDisposed)
                        wakeSignal.Set();
                }
            }

            PublishStateChange(stateChange);
            if (workerNeverStarted)
                DisposeWaitHandle();
            // On the worker's own thread Join and handle disposal are skipped; the worker's
            // finally block sees disposed and releases the handle itself.
            if (currentWorker != Thread.CurrentThread)
            {
                currentWorker?.Join();
                // DisposeWaitHandle ignores repeated calls, so this call and the worker's own
                // release do not both dispose the handle.
                DisposeWaitHandle();
            }
        }

        /// <summary>
        /// A listener that throws is reported through OnError as ReceiveLoopFailed; the error event
        /// gets no handler, so an exception from an error listener is swallowed rather than fed
        /// back into OnError.
        /// </summary>
        private void ConfigureListenerErrorHandlers()
        {
            listenerConnected.ListenerException = exception =>
                ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, recoverable: true);
            listenerDisconnected.ListenerException = exception =>
                ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, recoverable: true);
            listenerStateChanged.ListenerException = exception =>
                ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, recoverable: true);
            listenerDataReceived.ListenerException = exception =>
                ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, recoverable: true);
            listenerDataSent.ListenerException = exception =>
                ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, recoverable: true);
        }

        private void WorkerLoop()
        {
            // Declared outside the loops so the catch and finally blocks can close whatever
            // transport is still open.
            ISerialPortAdapter adapter = null;
            var wasConnected = false;
            // One buffer is reused for every read; each received event gets its own copy of the
            // bytes read.
            var receiveBuffer = new byte[options.ReceiveBufferSize];

            try
            {
                while (!IsThreadStopRequested())
                {
                    // Each pass of the outer loop is one connection attempt, starting in
                    // Connecting.
                    SetState(SerialDeviceState.Connecting);
                    try
                    {
                        adapter = adapterFactory();
                        adapter.Open();
                        // A stop can arrive while Open blocks; the transport just opened is then
                        // closed in finally without Connected ever being reported.
                        if (IsThreadStopRequested())
                        {
                            break;
                        }

                        lock (gate)
                        {
                            // Clearing the marker after a successful open lets the next failure be
                            // reported even if it matches the previous one.
                            lastReportedError = null;
                        }

                        wasConnected = true;
                        SetState(SerialDeviceState.Connected);
                        DispatchCallback(() => listenerConnected.Invoke(new SerialConnectionEventArgs(
                            deviceId,
                            options.PortName,
                            SerialDeviceState.Connected)), reportFailure: true);
                    }
                    catch (Exception exception)
                    {
                        // A failed open discards the transport; the next attempt gets a new one
                        // from the factory.
                        CloseQuietly(ref adapter);
                        ReportError(SerialPortErrorCode.OpenFailed, exception);
                        // WaitForReconnect returns false on stop or when AutoReconnect is off,
                        // which ends the worker.
                        if (!WaitForReconnect())
                        {
                            break;
                        }

                        continue;
                    }

                    var abortToReconnect = false;
                    // Each pass writes every queued request, then performs one read bounded by the
                    // transport's read timeout.
                    while (!IsThreadStopRequested())
                    {
                        try
                        {
                            ProcessSendQueue(adapter);
                        }
                        catch (Exception exception)
                        {
                            abortToReconnect = true;
                            ReportError(SerialPortErrorCode.WriteFailed, exception);
                            break;
                        }

                        try
                        {
                            // With SerialPortTransport the read blocks at most the smaller of
                            // ReadTimeout and ReadPollInterval, 20 ms by default, which also
                            // bounds how long a newly queued send or a stop waits.
                            var count = adapter.Read(receiveBuffer, 0, receiveBuffer.Length);
                            if (count > 0)
                            {
                                var data = new byte[count];
                                Buffer.BlockCopy(receiveBuffer, 0, data, 0, count);
                                DispatchCallback(() => listenerDataReceived.Invoke(new SerialDataReceivedEventArgs(
                                    deviceId,
                                    options.PortName,
                                    data)), reportFailure: true);
                            }
                            else
                            {
                                // Read 返回 0 时短暂等待，释放 CPU。
                                wakeSignal.WaitOne(1);
                            }
                        }
                        catch (TimeoutException)
                        {
                            // 读取超时表示当前无数据，不是错误。
                        }
                        catch (Exception exception)
                        {
                            abortToReconnect = true;
                            ReportError(SerialPortErrorCode.ReadFailed, exception);
                            break;
                        }
                    }

                    // Closing and cancelling here means requests queued during a connection never
                    // carry over to the next one.
                    CloseQuietly(ref adapter);
                    CancelPendingSends();
                    if (wasConnected)
                    {
                        wasConnected = false;
                        // Closing is published with the disconnect event; the next state comes
                        // from WaitForReconnect or the finally block.
                        SetState(SerialDeviceState.Closing);
                        DispatchCallback(() => listenerDisconnected.Invoke(new SerialConnectionEventArgs(
                            deviceId,
                            options.PortName,
                            SerialDeviceState.Closing)), reportFailure: true);
                    }

                    // Reconnection happens only after a read or write failure with no stop
                    // pending; if the inner loop ended because of a stop, or WaitForReconnect
                    // declines, the worker exits.
                    if (!(abortToReconnect && !IsThreadStopRequested()) || !WaitForReconnect())
                    {
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                // Anything escaping the loops is reported as not recoverable, though ReportError
                // drops it if a stop is already pending.
                ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception, recoverable: false);
                CloseQuietly(ref adapter);
                CancelPendingSends();
            }
            finally
            {
                // The finally block runs on every exit path; CloseQuietly does nothing on a null
                // adapter and CancelPendingSends nothing on an empty queue, so repeating them is
                // harmless.
                CloseQuietly(ref adapter);
                CancelPendingSends();
                SerialStateChangedEventArgs stateChange;
                lock (gate)
                {
                    // The worker always ends in Disposed if Dispose was called, otherwise in
                    // Disconnected.
                    stateChange = ChangeState(disposed
                        ? SerialDeviceState.Disposed
                        : SerialDeviceState.Disconnected);
                }
                PublishStateChange(stateChange);
                // A Dispose called on the worker thread did not join, so the handle is released
                // here.
                if (disposed)
                    DisposeWaitHandle();

                lock (gate)
                {
                    // worker is cleared last, so Start cannot launch a second thread until this
                    // one has finished its cleanup.
                    worker = null;
                }
            }
        }

        // 断开后根据 AutoReconnect 等待 ReconnectInterval 再重新打开；返回 false 表示 Worker 应退出。
        private bool WaitForReconnect()
        {
            if (IsThreadStopRequested())
                return false;

            // With AutoReconnect off the worker settles at Disconnected and exits.
            if (!options.AutoReconnect)
            {
                SetState(SerialDeviceState.Disconnected);
                return false;
            }

            SetState(SerialDeviceState.Reconnecting);
            var elapsed = Stopwatch.StartNew();
            while (!IsThreadStopRequested())
            {
                // The remaining time is recomputed after each wake, so a wake from a queued send
                // does not shorten the delay; with ReconnectInterval 1000 and a wake at 300 ms, it
                // waits again for 700 ms.
                var remaining = options.ReconnectInterval - (int)elapsed.ElapsedMilliseconds;
                if (remaining <= 0)
                    return true;
                wakeSignal.WaitOne(remaining);
            }

            return false;
        }

        /// <summary>
        /// Drains every queued request before returning to reads; a failed write completes that
        /// request with the exception and rethrows so WorkerLoop reconnects.
        /// </summary>
        private void ProcessSendQueue(ISerialPortAdapter adapter)
        {
            while (!IsThreadStopRequested())
            {
                SendRequest operation;
                lock (gate)
                {
                    if (!pendingSends.TryDequeue(out operation))
                        return;
                    // The counter is lowered under the same lock as the dequeue, keeping it in
                    // step with CancelPendingSends, which zeroes it under that lock.
                    Interlocked.Decrement(ref pendingSendCount);
                }

                try
                {
                    if (IsThreadStopRequested())
                    {
                        operation.TryCancel();
                        continue;
                    }

                    if (!operation.TryStart())
                    {
                        continue;
                    }

                    adapter.Write(operation.Payload, 0, operation.Payload.Length);
                    // The completion source runs continuations asynchronously, so awaiting code
                    // does not run on the worker thread here.
                    operation.completion.TrySetResult(true);
                    var sentData = operation.Payload;
                    // sentData is the request's own copy, and the event args clone it again for
                    // listeners.
                    DispatchCallback(() => listenerDataSent.Invoke(new SerialDataSentEventArgs(
                        deviceId,
                        options.PortName,
                        sentData)), reportFailure: true);
                }
                catch (Exception exception)
                {
                    operation.completion.TrySetException(exception);
                    throw;
                }
                finally
                {
                    // Each request is disposed whether it was written, skipped or failed.
                    operation.Dispose();
                }
            }
        }

        /// <summary>
        /// Both flags are read under gate, so a stop set by another thread is seen at the next
        /// check.
        /// </summary>
        private bool IsThreadStopRequested()
        {
            lock (gate)
            {
                return stopRequested || disposed;
            }
        }

        private void SetState(SerialDeviceState value)
        {
            SerialStateChangedEventArgs stateChange;
            lock (gate)
            {
                stateChange = ChangeState(value);
            }

            PublishStateChange(stateChange);
        }

        // 只返回非 null 的一次差异，由调用方统一释放锁后投递，避免回调或可选 Unity 切线程重入。
        private SerialStateChangedEventArgs ChangeState(SerialDeviceState value)
        {
            // Returning null for an unchanged state means repeated SetState calls publish nothing;
            // a second Connecting in a row fires no event.
            if (state == value)
                return null;

            var previousState = state;
            state = value;
            return new SerialStateChangedEventArgs(deviceId, options.PortName, previousState, value);
        }

        private void PublishStateChange(SerialStateChangedEventArgs stateChange)
        {
            if (stateChange == null)
                return;

            DispatchCallback(() => listenerStateChanged.Invoke(stateChange), reportFailure: true);
        }

        // Unity 适配层可将可选 dispatcher 设为只切到主线程执行。Unity callback 异常会被内部记录。
        private void DispatchCallback(Action callback, bool reportFailure)
        {
            try
            {
                // The dispatcher is read once per callback, so changing it affects only later
                // events.
                var dispatcher = CallbackDispatcher;
                if (dispatcher == null)
                    InvokeCallback(callback, reportFailure);
                else
                    dispatcher(() => InvokeCallback(callback, reportFailure));
            }
            catch (Exception exception)
            {
                // reportFailure is false only for the error event itself, so a failing error
                // delivery cannot loop back into ReportError.
                if (reportFailure)
                    ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception);
            }
        }

        private void InvokeCallback(Action callback, bool reportFailure)
        {
            try
            {
                callback();
            }
            catch (Exception exception)
            {
                if (reportFailure)
                    ReportError(SerialPortErrorCode.ReceiveLoopFailed, exception);
            }
        }

        // 连续相同的错误只报告一次；错误码、异常类型和异常文本参与去重。停止或释放后不再报告。
        private void ReportError(SerialPortErrorCode errorCode, Exception exception, bool recoverable = true)
        {
            var safeException = exception ?? new InvalidOperationException("串口操作失败。");
            // An open failure repeated on every reconnect yields the same code, type and message,
            // so it is reported once until a successful open clears the marker.
            var marker = errorCode + "|" + safeException.GetType().FullName + "|" + safeException.Message;
            lock (gate)
            {
                // Errors after Stop or Dispose are dropped, so closing during shutdown raises no
                // error events.
                if (disposed || stopRequested || string.Equals(lastReportedError, marker, StringComparison.Ordinal))
                    return;
                lastReportedError = marker;
            }

            var args = new SerialErrorEventArgs(
                deviceId,
                options.PortName,
                errorCode,
                safeException.Message,
                safeException,
                recoverable);
            DispatchCallback(() => listenerError.Invoke(args), reportFailure: false);
        }

        // 取消并释放所有排队中的发送请求，并把计数清零。
        private void CancelPendingSends()
        {
            // Holding gate means TrySend and EnqueueSend cannot add a request between the drain
            // and the counter reset.
            lock (gate)
            {
                while (pendingSends.TryDequeue(out var operation))
                {
                    operation.TryCancel();
                    operation.Dispose();
                }
                Interlocked.Exchange(ref pendingSendCount, 0);
            }
        }

        private void CloseQuietly(ref ISerialPortAdapter adapter)
        {
            if (adapter == null)
                return;

            // The caller's reference is cleared before closing, so a second CloseQuietly on the
            // same variable does nothing.
            var current = adapter;
            adapter = null;
            try
            {
                if (current.IsOpen)
                    current.Close();
            }
            catch (Exception exception)
            {
                ReportError(SerialPortErrorCode.CloseFailed, exception);
            }
            finally
            {
                // Dispose runs even when Close throws, and each failure is reported separately as
                // CloseFailed.
                try
                {
                    current.Dispose();
                }
                catch (Exception exception)
                {
                    ReportError(SerialPortErrorCode.CloseFailed, exception);
                }
            }
        }

        private void DisposeWaitHandle()
        {
            lock (gate)
            {
                // The flag makes Dispose, the worker's finally block and a Dispose with no worker
                // release the handle only once.
                if (signalDisposed)
                    return;

                signalDisposed = true;
                wakeSignal.Dispose();
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(SerialDevice));
        }

        private sealed class SendRequest : IDisposable
        {
            internal readonly byte[] Payload;
            private readonly object attemptGate = new object();
            private readonly CancellationToken cancellationToken;
            private readonly Action onWriteStarted;
            private readonly CancellationTokenRegistration registration;
            private bool started;
            /// <summary>
            /// Continuations are forced to run asynchronously, so completing the task on the worker
            /// does not run awaiting code there.
            /// </summary>
            internal readonly TaskCompletionSource<bool> completion =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            internal SendRequest(byte[] data, CancellationToken cancellationToken, Action onWriteStarted)
            {
                Payload = data;
                this.cancellationToken = cancellationToken;
                this.onWriteStarted = onWriteStarted;
                // The registration lets a caller's token cancel a request still in the queue
                // without waiting for the worker to reach it; CancellationToken.None registers
                // nothing.
                registration = cancellationToken.Register(TryCancel);
            }

            internal void TryCancel()
            {
                lock (attemptGate)
                {
                    // Once started is set, a cancel no longer completes the task, leaving the
                    // worker's result to complete it.
                    if (!started)
                        completion.TrySetCanceled();
                }
            }

            /// <summary>
            /// Returns false for a request that has already completed; otherwise runs the
            /// write-started callback, and a callback that throws OperationCanceledException
            /// completes the request as cancelled so it is not written.
            /// </summary>
            internal bool TryStart()
            {
                lock (attemptGate)
                {
                    if (completion.Task.IsCompleted)
                        return false;
                    try
                    {
                        onWriteStarted?.Invoke();
                    }
                    catch (OperationCanceledException)
                    {
                        completion.TrySetCanceled();
                        return false;
                    }

                    started = true;
                    return true;
                }
            }

            public void Dispose() => registration.Dispose();
        }
    }
}
