/*
 * Runs fingerprint-module commands one at a time over a single transport and matches each
 * acknowledge packet to the one command in flight. EnqueueCommandAsync checks the state and fixes
 * a deadline. ExecuteAsync then takes a one-slot gate, registers an ActiveCommand, writes the
 * frame and waits until HandleDataReceived, a close, a cancel or Dispose completes that command's
 * result source. Every mutable field and every parser call after construction is guarded by
 * stateSync. A generation number, raised on each reopen, tags commands and the data handler so
 * that work from an older session is ignored. Once a written command is abandoned, the dispatcher
 * turns Desynchronized and closes the transport if it is open; only a later Opened event makes it
 * Ready again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Fingerprint;

internal sealed class CommandDispatcher : IDisposable
{
    private const string DesynchronizedMessage = "命令已可能发送，协议同步状态不确定，必须关闭并重新连接。";

    /// <summary>
    /// Guards all mutable fields below and every parser call after construction. Result sources,
    /// cancellation sources and transport calls are completed or invoked after the lock is
    /// released.
    /// </summary>
    private readonly object stateSync = new object();
    /// <summary>
    /// Has a single permit, so at most one ExecuteAsync owns the port between acquire and release.
    /// Queued callers wait with their linked token, so a cancel, deadline, stop or dispose removes
    /// them from the queue.
    /// </summary>
    private readonly SemaphoreSlim commandGate = new SemaphoreSlim(1, 1);
    private readonly IFingerprintTransport transport;
    private readonly IClock clock;
    private readonly PacketFramer parser;
    /// <summary>
    /// Linked into every command's session token and cancelled only by Dispose.
    /// </summary>
    private readonly CancellationTokenSource disposeCts = new CancellationTokenSource();
    /// <summary>
    /// Replaced by a cancel-all and by each reopen. Commands capture its token at enqueue time, so
    /// cancelling the old source stops only commands enqueued before the swap.
    /// </summary>
    private CancellationTokenSource stopCts = new CancellationTokenSource();
    /// <summary>
    /// Kept so the current subscription can be removed. It captures the generation in force when it
    /// was attached.
    /// </summary>
    private Action<byte[]> dataReceivedHandler;
    /// <summary>
    /// Closed means the transport is not open. Desynchronized means a written command's reply can
    /// no longer be trusted; it lasts until the transport reopens. Disposed is final.
    /// </summary>
    private enum ExecutorState
    {
        Closed,
        Ready,
        Desynchronized,
        Disposed,
    }

    /// <summary>
    /// Per-command record shared by the executing task, the data handler and the cancel path.
    /// </summary>
    private sealed class ActiveCommand
    {
        private readonly uint deviceAddress;
        private readonly Func<FingerprintPacket, bool> completionPredicate;
        private readonly int generation;
        /// <summary>
        /// Set to true once the write attempt ends in any way: success, cancellation or failure.
        /// CancelCurrentCommandAsync awaits it before it trusts IsWritten.
        /// </summary>
        private readonly TaskCompletionSource<bool> writeCompleted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<FingerprintResult<FingerprintPacket>> resultSource;
        /// <summary>
        /// This is the linked session source of ExecuteAsync, which disposes it on exit. That is
        /// why the cancel path tolerates ObjectDisposedException.
        /// </summary>
        private readonly CancellationTokenSource cancellation;
        /// <summary>
        /// Set under the lock by the cancel path but read without it in ExecuteAsync. Once it is
        /// set, ExecuteAsync hands back whatever the cancel path later puts in ResultSource.
        /// </summary>
        internal volatile bool cancelRequested;

        internal ActiveCommand(
            uint deviceAddress,
            FingerprintCommand command,
            int generation,
            Func<FingerprintPacket, bool> completionPredicate,
            CancellationTokenSource cancellation)
        {
            this.deviceAddress = deviceAddress;
            Command = command;
            this.generation = generation;
            this.cancellation = cancellation;
            this.completionPredicate = completionPredicate;
            resultSource = new TaskCompletionSource<FingerprintResult<FingerprintPacket>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal uint DeviceAddress => deviceAddress;
        internal FingerprintCommand Command { get; }
        internal int Generation => generation;
        /// <summary>
        /// Set only by MarkWritten, under the lock, and never cleared.
        /// </summary>
        internal bool IsWritten { get; set; }
        internal CancellationTokenSource Cancellation => cancellation;
        internal TaskCompletionSource<bool> WriteCompleted => writeCompleted;
        internal TaskCompletionSource<FingerprintResult<FingerprintPacket>> ResultSource => resultSource;

        /// <summary>
        /// A null predicate means the first successful acknowledge completes the command. A
        /// predicate lets a command skip successful intermediate replies. Rejections complete the
        /// command whatever the predicate says.
        /// </summary>
        internal bool Accepts(FingerprintPacket packet)
        {
            return completionPredicate == null || completionPredicate(packet);
        }
    }
    /// <summary>
    /// The single command that incoming acknowledges are matched against. Whichever path completes
    /// or abandons it clears it.
    /// </summary>
    private ActiveCommand active;
    private ExecutorState state;
    private bool transportClosed;
    /// <summary>
    /// Ensures the transport close is started at most once per session; only a reopen resets it.
    /// </summary>
    private bool commandTerminationBegun;
    /// <summary>
    /// Set by the parser's event while Append runs under the lock, then read after the lock is
    /// released.
    /// </summary>
    private bool powerOnDetected;
    /// <summary>
    /// True while a cancel is running. It refuses new enqueues and a second cancel until the cancel
    /// path's finally block clears it.
    /// </summary>
    private bool commandsCancelled;
    /// <summary>
    /// Counts commands from enqueue until ExecuteAsync exits, including those still waiting for the
    /// gate.
    /// </summary>
    private int activeCommandCount;
    /// <summary>
    /// Starts at 1 if the transport is open, otherwise 0. HandleTransportOpened raises it by one,
    /// so the first open of a closed start also yields 1.
    /// </summary>
    private int generation;
    /// <summary>
    /// Completes when the transport close started for the current session ends, whether it succeeds
    /// or fails. It is exposed as DesyncTask.
    /// </summary>
    private Task terminationCompletion = Task.CompletedTask;
    private Task teardownCompletionTask = Task.CompletedTask;
    /// <summary>
    /// Exception from the last failed CloseAsync; a reopen clears it.
    /// </summary>
    private Exception transportFailure;
    internal CommandDispatcher(IFingerprintTransport transport)
        : this(transport, new SystemClock())
    {
    }

    /// <summary>
    /// The handler is attached even when the transport starts closed. It then carries generation 0,
    /// and HandleDataReceived drops its data because the state is not Ready.
    /// </summary>
    internal CommandDispatcher(IFingerprintTransport transport, IClock clock)
    {
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        parser = new PacketFramer(ProtocolConstants.DefaultMaximumPacketLength);
        parser.PowerOnSignalReceived += HandlePowerOnSignal;
        transportClosed = !transport.IsOpen;
        if (transport.IsOpen)
        {
            state = ExecutorState.Ready;
            generation = 1;
        }
        else
        {
            state = ExecutorState.Closed;
        }

        AttachDataReceivedHandler();
        this.transport.Opened += HandleTransportOpened;
        this.transport.Closed += HandleTransportClosed;
    }

    internal bool HasActiveCommand
    {
        get
        {
            lock (stateSync)
            {
                return active != null;
            }
        }
    }

    internal bool IsDesynchronized
    {
        get
        {
            lock (stateSync)
            {
                return state == ExecutorState.Desynchronized;
            }
        }
    }

    internal int Generation
    {
        get
        {
            lock (stateSync)
            {
                return generation;
            }
        }
    }

    internal Exception TransportFault
    {
        get
        {
            lock (stateSync)
            {
                return transportFailure;
            }
        }
    }
    /// <summary>
    /// Stays a completed task until a termination begins in this session. Awaiting it waits for the
    /// transport close to finish, and it never faults, because CompleteTerminationAsync always sets
    /// it to true.
    /// </summary>
    internal Task DesyncTask
    {
        get
        {
            lock (stateSync)
            {
                return terminationCompletion;
            }
        }
    }
    internal Task<FingerprintResult<FingerprintPacket>> SendCommandAsync(
        uint deviceAddress,
        FingerprintCommand command,
        byte[] parameters,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        return EnqueueCommandAsync(
            deviceAddress,
            command,
            parameters,
            timeout,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Read without the lock, so the value can be stale by the time the caller uses it.
    /// </summary>
    internal int PendingCount => Volatile.Read(ref activeCommandCount);
    internal Task<FingerprintResult> CancelCommandAsync(uint deviceAddress, CancellationToken cancellationToken)
    {
        return CancelCurrentCommandAsync(deviceAddress, cancellationToken, false);
    }

    /// <summary>
    /// Also cancels the stop token captured by every queued command and swaps in a new source.
    /// Unlike a single cancel, it proceeds even when no command is active.
    /// </summary>
    internal Task<FingerprintResult> CancelAllCommandsAsync(uint deviceAddress, CancellationToken cancellationToken)
    {
        return CancelCurrentCommandAsync(deviceAddress, cancellationToken, true);
    }

    /// <summary>
    /// Only a null buffer or a disposed dispatcher throws; every other rejection comes back as a
    /// result. The deadline is fixed here, before the gate wait, so time spent queued counts. For
    /// example, with a 2 s timeout and 1.5 s spent in the queue, 0.5 s remains for the write and
    /// the reply. The parameters are cloned, so the caller may reuse its buffer at once.
    /// </summary>
    internal Task<FingerprintResult<FingerprintPacket>> EnqueueCommandAsync(
        uint deviceAddress,
        FingerprintCommand command,
        byte[] parameters,
        TimeSpan timeout,
        Func<FingerprintPacket, bool> completionPredicate,
        CancellationToken cancellationToken)
    {
        if (parameters == null) throw new ArgumentNullException(nameof(parameters));
        FingerprintApi.Logger.Command(
            FingerprintLogLevel.Debug,
            "入队",
            command,
            "参数长度=" + parameters.Length);
        if (timeout <= TimeSpan.Zero)
        {
            return Task.FromResult(FingerprintResult<FingerprintPacket>.Fail(
                FingerprintError.InvalidArgument,
                "命令超时必须大于零。",
                null,
                255));
        }

        int session;
        CancellationToken stopToken;
        lock (stateSync)
        {
            if (state == ExecutorState.Disposed) throw new ObjectDisposedException(nameof(CommandDispatcher));
            if (state == ExecutorState.Desynchronized)
                return Task.FromResult(DesynchronizedResult());
            if (state != ExecutorState.Ready || !transport.IsOpen)
                return Task.FromResult(ClosedResult());
            // While a cancel is in progress, new commands are turned away as cancelled and never
            // reach the gate.
            if (commandsCancelled)
                return Task.FromResult(FingerprintResult<FingerprintPacket>.Cancelled(
                    "全部取消正在处理，命令未提交。"));
            session = generation;
            stopToken = stopCts.Token;
        }

        long deadline = clock.Add(clock.GetTimestamp(), timeout);
        // Every increment here is matched by the decrement in ExecuteAsync's finally block.
        Interlocked.Increment(ref activeCommandCount);
        return ExecuteAsync(
            deviceAddress,
            command,
            (byte[])parameters.Clone(),
            deadline,
            completionPredicate,
            session,
            stopToken,
            cancellationToken);
    }
    /// <summary>
    /// Returns at once if already disposed. Under the lock it takes the active command, marks the
    /// dispatcher Disposed and starts a termination only if that command was written and the
    /// transport is open. After the lock it cancels all tokens, unsubscribes every handler,
    /// completes the command as desynchronized if written and as cancelled otherwise, then starts
    /// the close.
    /// </summary>
    public void Dispose()
    {
        ActiveCommand active;
        CancellationTokenSource currentStopCts;
        TaskCompletionSource<bool> completion = null;
        lock (stateSync)
        {
            if (state == ExecutorState.Disposed) return;
            active = this.active;
            this.active = null;
            currentStopCts = stopCts;
            state = ExecutorState.Disposed;
            parser.Reset();
            if (active != null && active.IsWritten)
            {
                completion = BeginTermination();
            }
        }
        disposeCts.Cancel();
        currentStopCts.Cancel();
        transport.DataReceived -= dataReceivedHandler;
        transport.Opened -= HandleTransportOpened;
        transport.Closed -= HandleTransportClosed;
        parser.PowerOnSignalReceived -= HandlePowerOnSignal;
        active?.ResultSource.TrySetResult(active.IsWritten
            ? DesynchronizedResult()
            : FingerprintResult<FingerprintPacket>.Cancelled("命令执行器已释放。"));
        CompleteTermination(completion);
    }

    /// <summary>
    /// Passed to the transport as the third argument of WriteAsync. It throws if the command's
    /// token is already cancelled. It marks the command only while it is still the active one of
    /// the current generation, so a stale or replaced command stays unwritten.
    /// </summary>
    private void MarkWritten(ActiveCommand command)
    {
        lock (stateSync)
        {
            command.Cancellation.Token.ThrowIfCancellationRequested();
            if (ReferenceEquals(active, command) && command.Generation == generation)
            {
                command.IsWritten = true;
            }
        }
    }

    /// <summary>
    /// A command from an older generation changes nothing and simply gets the desynchronized
    /// result. A disposed dispatcher also changes nothing. Otherwise the state switches, the active
    /// command is cleared, the parser is reset and a close begins at most once. After the lock,
    /// queued commands are stopped and the current command is completed. A null argument, as from a
    /// power-on signal with no command, still desynchronizes.
    /// </summary>
    private FingerprintResult<FingerprintPacket> EnterDesynchronized(ActiveCommand pending)
    {
        ActiveCommand current;
        CancellationTokenSource currentStopCts;
        TaskCompletionSource<bool> completion;
        lock (stateSync)
        {
            if (pending != null && pending.Generation != generation)
                return DesynchronizedResult();
            if (state == ExecutorState.Disposed)
            {
                return pending != null && pending.IsWritten
                    ? DesynchronizedResult()
                    : FingerprintResult<FingerprintPacket>.Cancelled("命令执行器已释放。");
            }

            state = ExecutorState.Desynchronized;
            current = active;
            active = null;
            currentStopCts = stopCts;
            parser.Reset();
            completion = BeginTermination();
        }
        currentStopCts.Cancel();
        current?.ResultSource.TrySetResult(DesynchronizedResult());
        CompleteTermination(completion);
        return DesynchronizedResult();
    }

    /// <summary>
    /// The order of steps matters. Under the lock it flags the cancel and, for cancel-all, swaps
    /// the stop source. Outside the lock it cancels the command, waits for its write attempt to end
    /// and, if the frame was written, sends the module a cancel frame. Only after the transport
    /// close does it complete the original command and clear commandsCancelled.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031")]
    private async Task<FingerprintResult> CancelCurrentCommandAsync(
        uint deviceAddress,
        CancellationToken cancellationToken,
        bool cancelAll)
    {
        ActiveCommand pending;
        CancellationTokenSource pendingCancellation = null;
        lock (stateSync)
        {
            if (state == ExecutorState.Disposed || commandsCancelled)
            {
                return FingerprintResult.Cancelled("命令执行器已释放或取消正在处理。");
            }

            pending = active;
            if (pending == null && !cancelAll)
            {
                return FingerprintResult.Ok("当前没有活动命令。");
            }

            commandsCancelled = true;
            if (pending != null) pending.cancelRequested = true;
            if (cancelAll)
            {
                pendingCancellation = stopCts;
                stopCts = new CancellationTokenSource();
            }
        }

        bool written = false;
        try
        {
            try
            {
                if (pending != null)
                {
                    try
                    {
                        pending.Cancellation.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // 正文已经完成时，延迟释放的取消源不再授权任何写入。
                    }
                }

                pendingCancellation?.Cancel();
                if (pending == null) return FingerprintResult.Ok("等待命令已取消。");
                // ExecuteAsync sets this on every path once the command is registered, so
                // IsWritten is final after this await.
                await pending.WriteCompleted.Task.ConfigureAwait(false);
                lock (stateSync)
                {
                    written = pending.IsWritten;
                    if (pending.Generation != generation || state == ExecutorState.Disposed)
                        return FingerprintResult.Cancelled("原命令会话已结束。");
                    if (written)
                    {
                        // Switching state without starting a termination makes HandleDataReceived
                        // drop data and blocks new commands. The port stays open for the cancel
                        // frame, and the EnterDesynchronized call in finally then closes it.
                        state = ExecutorState.Desynchronized;
                        parser.Reset();
                    }
                }
                if (!written) return FingerprintResult.Ok("未写入的命令已取消。");

                byte[] frame = PacketBuilder.BuildCommand(
                    deviceAddress,
                    FingerprintCommand.Cancel,
                    Array.Empty<byte>());
                // Sent with the caller's token. If this write fails or is cancelled, the finally
                // block still desynchronizes and closes the transport.
                await transport.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
                return FingerprintResult.Ok("取消指令已发送，原会话需要重新连接。");
            }
            catch (OperationCanceledException)
            {
                return FingerprintResult.Cancelled("发送取消指令已取消。");
            }
            catch (Exception ex)
            {
                return FingerprintResult.Fail(
                    FingerprintError.WriteFailed,
                    "发送取消指令失败。",
                    ex,
                    255);
            }
        }
        finally
        {
            if (pending != null)
            {
                if (written)
                {
                    // 原命令可能仍在串口写入中；必须在通知调用方
                    // 之前完成该写入与传输层关闭。
                    EnterDesynchronized(pending);
                    await DesyncTask.ConfigureAwait(false);
                }

                // 原协议命令真正结束并完成端口关闭前，全部取消保持处理中状态。
                pending.ResultSource.TrySetResult(written
                    ? DesynchronizedResult()
                    : FingerprintResult<FingerprintPacket>.Cancelled("命令在写入前取消。"));
            }

            lock (stateSync)
            {
                // Cleared last, so enqueues stay refused until the original command has finished
                // and the port has closed.
                commandsCancelled = false;
            }

            // Safe to dispose here because the cancel above has already reached every command
            // linked to this source.
            pendingCancellation?.Dispose();
        }
    }
    /// <summary>
    /// The deadline timer cancels operationCts, which is linked with the caller, stop and dispose
    /// tokens into one session token. Any cancellation after the frame is written leads to
    /// desynchronization. Before the write, FinishCallerCancellation decides which result to
    /// report. Other exceptions desynchronize if the frame was written and report WriteFailed
    /// otherwise.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1502", Justification = "Linear command session state machine.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1506", Justification = "Comprehensive lifecycle management.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031", Justification = "Converts transport faults to typed results.")]
    private async Task<FingerprintResult<FingerprintPacket>> ExecuteAsync(
        uint deviceAddress,
        FingerprintCommand command,
        byte[] parameters,
        long deadline,
        Func<FingerprintPacket, bool> completionPredicate,
        int session,
        CancellationToken stopToken,
        CancellationToken callerCancellation)
    {
        bool gateAcquired = false;
        CancellationTokenSource operationCts = new CancellationTokenSource();
        CancellationTokenSource deadlineCts = new CancellationTokenSource();
        Task deadlineTask = WaitForDeadlineAsync(deadline, operationCts, deadlineCts.Token);
        using (CancellationTokenSource sessionCts =
            CancellationTokenSource.CreateLinkedTokenSource(
                callerCancellation,
                stopToken,
                disposeCts.Token,
                operationCts.Token))
        {
            ActiveCommand pending = null;

            try
            {
                try
                {
                    await commandGate.WaitAsync(sessionCts.Token).ConfigureAwait(false);
                    gateAcquired = true;
                    // The gate wait can end just as the deadline expires, before the timer has
                    // cancelled the token.
                    if (clock.GetRemainingTime(deadline) <= TimeSpan.Zero)
                        return FingerprintResult<FingerprintPacket>.Timeout("操作超时。");

                    lock (stateSync)
                    {
                        FingerprintResult<FingerprintPacket> stateResult =
                            RejectInvalidSessionState(session);
                        if (stateResult != null)
                            return stateResult;
                        pending = new ActiveCommand(
                            deviceAddress,
                            command,
                            session,
                            completionPredicate,
                            sessionCts);
                        active = pending;
                    }

                    byte[] frame = PacketBuilder.BuildCommand(deviceAddress, command, parameters);
                    FingerprintApi.Logger.Command(FingerprintLogLevel.Debug, "开始", command, null);
                    FingerprintApi.Logger.RawPacket("TX", command, frame.Length);
                    await transport.WriteAsync(
                        frame,
                        sessionCts.Token,
                        () => MarkWritten(pending)).ConfigureAwait(false);
                    // Signalled before waiting for the reply, so a concurrent cancel can read
                    // IsWritten at once.
                    pending.WriteCompleted.TrySetResult(true);

                    if (pending.cancelRequested)
                    {
                        return await pending.ResultSource.Task.ConfigureAwait(false);
                    }

                    // The result source is completed by HandleDataReceived, a transport close,
                    // EnterDesynchronized, Dispose or the cancel path. Cancelling the session
                    // token ends this wait by throwing into the handler below.
                    return await WaitOrCancelAsync(
                        pending.ResultSource.Task,
                        sessionCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Releases a cancel that is waiting on WriteCompleted, even when the write
                    // itself was cancelled.
                    pending?.WriteCompleted.TrySetResult(true);
                    if (pending != null && pending.cancelRequested)
                    {
                        return await pending.ResultSource.Task.ConfigureAwait(false);
                    }

                    // The frame reached the wire but its reply is abandoned and could still arrive
                    // later, so the session cannot be trusted.
                    if (pending != null && pending.IsWritten)
                    {
                        return EnterDesynchronized(pending);
                    }

                    return FinishCallerCancellation(callerCancellation, deadline, session);
                }
                catch (Exception ex)
                {
                    pending?.WriteCompleted.TrySetResult(true);
                    if (pending != null && pending.cancelRequested)
                    {
                        return await pending.ResultSource.Task.ConfigureAwait(false);
                    }

                    return pending != null && pending.IsWritten
                        ? EnterDesynchronized(pending)
                        : FingerprintResult<FingerprintPacket>.Fail(
                            FingerprintError.WriteFailed,
                            "命令写入失败。",
                            ex,
                            255);
                }
            }
            finally
            {
                Interlocked.Decrement(ref activeCommandCount);
                lock (stateSync)
                {
                    // Clears the field only if it still holds this command, because another path
                    // may already have cleared it.
                    if (pending != null && ReferenceEquals(active, pending))
                        active = null;
                }

                if (gateAcquired) commandGate.Release();
                // The timer is stopped and awaited before the sources are disposed, so it cannot
                // cancel operationCts after disposal.
                deadlineCts.Cancel();
                await ObserveTimerAsync(deadlineTask).ConfigureAwait(false);
                deadlineCts.Dispose();
                operationCts.Dispose();
            }
        }
    }
    /// <summary>
    /// The delegate supplies the generation it was attached with; data is dropped unless the
    /// dispatcher is Ready and that generation is current. Only an acknowledge for the written,
    /// uncancelled active command at its address, with a non-empty payload, can complete it. A
    /// rejection completes it at once; a success completes it only if the predicate accepts. The
    /// result source is completed after the lock is released.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031", Justification = "Transport view failures correlate asynchronously.")]
    private void HandleDataReceived(byte[] data, int transportGeneration)
    {
        TaskCompletionSource<FingerprintResult<FingerprintPacket>> completion = null;
        FingerprintResult<FingerprintPacket> result = null;
        FingerprintCommand completedCommand = default;
        ActiveCommand failedCommand = null;

        lock (stateSync)
        {
            if (state != ExecutorState.Ready || transportGeneration != generation)
            {
                return;
            }

            // Cleared before Append, so a value left by an earlier call is not mistaken for a
            // signal in this chunk.
            powerOnDetected = false;
            parser.Append(data);
            if (powerOnDetected)
            {
                // 回调中途失效时，已解析的旧命令帧不得继续完成当前命令。
                // 数据缓冲会在关闭和重建端口时统一清空。
                failedCommand = active;
            }
            else
            {
                // The loop stops at the completing packet; any packets after it stay buffered in
                // the parser.
                while (parser.TryReadPacket(out FingerprintPacket packet))
                {
                    if (active == null ||
                        active.cancelRequested ||
                        !active.IsWritten ||
                        packet.PacketType != FingerprintPacketType.Acknowledge ||
                        packet.DeviceAddress != active.DeviceAddress ||
                        packet.Payload.Length == 0 ||
                        active.Generation != generation)
                    {
                        continue;
                    }

                    // A raw code of 0 gives Ok carrying the packet. Any other code gives
                    // ModuleRejected, which carries the code's description and the raw code
                    // itself.
                    result = packet.RawConfirmationCode == 0
                    ? FingerprintResult<FingerprintPacket>.Ok(packet, "")
                    : FingerprintResult<FingerprintPacket>.Fail(
                        FingerprintError.ModuleRejected,
                        packet.ConfirmationCode.ToChineseDescription(),
                        null,
                        packet.RawConfirmationCode);

                    if (!result.Success || active.Accepts(packet))
                    {
                        completedCommand = active.Command;
                        completion = active.ResultSource;
                        active = null;
                        break;
                    }
                }
            }
        }

        if (powerOnDetected)
        {
            EnterDesynchronized(failedCommand);
            return;
        }

        if (completion != null)
        {
            FingerprintApi.Logger.Command(
                result.Success ? FingerprintLogLevel.Info : FingerprintLogLevel.Warning,
                "完成",
                completedCommand,
                result.Message);
        }
        completion?.TrySetResult(result);
    }

    /// <summary>
    /// Set while Append runs, which happens only inside HandleDataReceived under the lock.
    /// </summary>
    private void HandlePowerOnSignal()
    {
        powerOnDetected = true;
    }

    /// <summary>
    /// Ignored unless the dispatcher was marked closed. It resets all session state and raises the
    /// generation. Re-attaching the handler with the new number makes data from the old
    /// subscription fail the generation check.
    /// </summary>
    private void HandleTransportOpened()
    {
        CancellationTokenSource oldStopCts;
        lock (stateSync)
        {
            if (state == ExecutorState.Disposed || !transportClosed) return;
            oldStopCts = stopCts;
            stopCts = new CancellationTokenSource();
            parser.Reset();
            active = null;
            state = ExecutorState.Ready;
            transportClosed = false;
            transportFailure = null;
            terminationCompletion = Task.CompletedTask;
            teardownCompletionTask = Task.CompletedTask;
            commandTerminationBegun = false;
            generation++;
            AttachDataReceivedHandler();
        }
        oldStopCts.Dispose();
    }

    /// <summary>
    /// A command that was written keeps the dispatcher Desynchronized, and an existing desync is
    /// preserved; otherwise the state becomes Closed. Queued commands are stopped through the stop
    /// token. commandTerminationBegun is left set, so no second close is attempted before a reopen.
    /// </summary>
    private void HandleTransportClosed()
    {
        ActiveCommand pending;
        CancellationTokenSource currentStopCts;
        bool preserveDesync;
        lock (stateSync)
        {
            if (state == ExecutorState.Disposed) return;
            pending = active;
            preserveDesync = pending != null && pending.IsWritten;
            active = null;
            currentStopCts = stopCts;
            transportClosed = true;
            parser.Reset();
            if (preserveDesync || state == ExecutorState.Desynchronized) state = ExecutorState.Desynchronized;
            else state = ExecutorState.Closed;
        }
        currentStopCts.Cancel();
        pending?.ResultSource.TrySetResult(preserveDesync ? DesynchronizedResult() : ClosedResult());
    }

    private static FingerprintResult<FingerprintPacket> DesynchronizedResult()
    {
        return FingerprintResult<FingerprintPacket>.Fail(
            FingerprintError.ProtocolDesynchronized,
            DesynchronizedMessage,
            null,
            255);
    }

    private static FingerprintResult<FingerprintPacket> ClosedResult()
    {
        return FingerprintResult<FingerprintPacket>.Fail(
            FingerprintError.PortClosed,
            "Transport 已关闭。",
            null,
            255);
    }

    /// <summary>
    /// Every caller holds stateSync. Returns null when a close has already begun this session or
    /// the transport is not open; CompleteTermination then does nothing, and DesyncTask keeps its
    /// earlier task.
    /// </summary>
    private TaskCompletionSource<bool> BeginTermination()
    {
        if (commandTerminationBegun || !transport.IsOpen) return null;
        commandTerminationBegun = true;
        TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        terminationCompletion = completion.Task;
        return completion;
    }

    /// <summary>
    /// Called after the lock is released, so CloseAsync never starts while stateSync is held.
    /// </summary>
    private void CompleteTermination(TaskCompletionSource<bool> completion)
    {
        if (completion == null) return;
        Task task = CompleteTerminationAsync(completion);
        lock (stateSync)
        {
            teardownCompletionTask = task;
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031")]
    private async Task CompleteTerminationAsync(TaskCompletionSource<bool> completion)
    {
        try
        {
            await transport.CloseAsync(CancellationToken.None).ConfigureAwait(false);
            completion.TrySetResult(true);
        }
        catch (Exception ex)
        {
            lock (stateSync)
            {
                transportFailure = ex;
            }
            completion.TrySetResult(true);
        }
    }

    /// <summary>
    /// The generation is copied into a local, so later increments do not change the value this
    /// handler reports.
    /// </summary>
    private void AttachDataReceivedHandler()
    {
        if (dataReceivedHandler != null) transport.DataReceived -= dataReceivedHandler;
        int generation = this.generation;
        dataReceivedHandler = data => HandleDataReceived(data, generation);
        transport.DataReceived += dataReceivedHandler;
    }
    /// <summary>
    /// The caller holds stateSync. Returns null when the command may proceed, and otherwise the
    /// result to report.
    /// </summary>
    private FingerprintResult<FingerprintPacket> RejectInvalidSessionState(int session)
    {
        if (state == ExecutorState.Desynchronized)
            return DesynchronizedResult();
        if (state == ExecutorState.Disposed)
            return FingerprintResult<FingerprintPacket>.Cancelled("命令执行器已释放。");
        if (state != ExecutorState.Ready || session != generation || !transport.IsOpen)
            return ClosedResult();
        return null;
    }

    /// <summary>
    /// Works out why a command that was not written was cancelled. The caller's token is checked
    /// first, then the deadline, then the state. For example, if the caller cancels after the
    /// deadline has passed, the result is still Cancelled.
    /// </summary>
    private FingerprintResult<FingerprintPacket> FinishCallerCancellation(
        CancellationToken cancellationToken,
        long deadline,
        int session)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return FingerprintResult<FingerprintPacket>.Cancelled("操作已取消。");
        }

        if (clock.GetRemainingTime(deadline) <= TimeSpan.Zero)
        {
            return FingerprintResult<FingerprintPacket>.Timeout("操作超时。");
        }

        lock (stateSync)
        {
            if (state == ExecutorState.Desynchronized)
            {
                return DesynchronizedResult();
            }
            if (state == ExecutorState.Disposed)
            {
                return FingerprintResult<FingerprintPacket>.Cancelled("命令执行器已释放。");
            }
            // Still ready in the same session: the stop came from a cancel-all, not a close.
            if (state == ExecutorState.Ready && session == generation)
            {
                return FingerprintResult<FingerprintPacket>.Cancelled("命令在写入前取消。");
            }
        }

        return ClosedResult();
    }

    /// <summary>
    /// The token passed in comes from deadlineCts, which ExecuteAsync cancels when it exits. Only
    /// that cancellation is swallowed; when the deadline is reached first, the command's linked
    /// source is cancelled.
    /// </summary>
    private async Task WaitForDeadlineAsync(long deadline, CancellationTokenSource cts, CancellationToken stopToken)
    {
        try
        {
            await clock.DelayUntilAsync(deadline, stopToken).ConfigureAwait(false);
            cts.Cancel();
        }
        catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
        {
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031", Justification = "Termination cancellation is expected.")]
    private static async Task<T> WaitOrCancelAsync<T>(
        Task<T> task,
        CancellationToken cancellationToken)
    {
        TaskCompletionSource<bool> cancellation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (CancellationTokenRegistration registration =
            cancellationToken.Register(() => cancellation.TrySetResult(true)))
        {
            Task completed = await Task.WhenAny(task, cancellation.Task).ConfigureAwait(false);
            if (!ReferenceEquals(task, completed))
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        return await task.ConfigureAwait(false);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031", Justification = "Best-effort timer teardown.")]
    private static async Task ObserveTimerAsync(Task timerTask)
    {
        try
        {
            await timerTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
