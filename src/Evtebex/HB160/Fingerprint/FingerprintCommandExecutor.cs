/*
 * Runs fingerprint-module commands one at a time over a transport and pairs each written command
 * packet with the acknowledgement that completes it. ExecuteAsync checks the state and fixes a
 * deadline. ExecuteQueuedAsync then waits on a one-slot gate, publishes the command as active,
 * writes it, and waits for HandleDataReceived to complete it from parsed packets. All shared state
 * sits under one lock and moves between Closed, Ready, Desynchronized and Disposed, driven by the
 * transport's Opened and Closed events and a generation number that marks stale data and commands.
 * Once a command's bytes may have reached the wire, a cancellation, timeout, write failure or
 * power-on signal moves the executor to Desynchronized and closes the transport, so only a later
 * Opened makes it Ready again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint
{
    internal sealed class FingerprintCommandExecutor : IDisposable
    {
        /// <summary>
        /// Message text shared by every result that CreateDesynchronizedResult builds.
        /// </summary>
        private const string DesynchronizedMessage =
            "命令已可能发送，协议同步状态不确定，必须关闭并重新连接。";
        /// <summary>
        /// One slot, so at most one command is between publishing itself as active and finishing;
        /// later commands queue on WaitAsync.
        /// </summary>
        private readonly SemaphoreSlim m_CommandGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards every mutable field below; completions are set and transport calls are made after
        /// leaving it.
        /// </summary>
        private readonly object m_StateLock = new object();
        private readonly IFingerprintTransport m_Transport;
        private readonly IFingerprintCommandClock m_Clock;
        private readonly FingerprintPacketParser m_Parser;
        /// <summary>
        /// Cancelled once by Dispose; it is linked into every queued command so waiting and writing
        /// commands stop.
        /// </summary>
        private readonly CancellationTokenSource m_DisposeCancellation =
            new CancellationTokenSource();
        /// <summary>
        /// Current DataReceived subscription; kept so it can be removed when a reopen replaces it
        /// with one for the new generation.
        /// </summary>
        private Action<byte[]> m_DataHandler;
        /// <summary>
        /// The command whose acknowledgement is awaited; cleared on completion, close,
        /// desynchronization, dispose and reopen.
        /// </summary>
        private ActiveCommand m_ActiveCommand;
        private ExecutorState m_State;
        /// <summary>
        /// Linked into every command queued in the current session; it is cancelled on close,
        /// desynchronization and dispose, and replaced on cancel-all and on reopen, so queued
        /// commands from the old session stop while new ones get a fresh token.
        /// </summary>
        private CancellationTokenSource m_SessionCancellation = new CancellationTokenSource();
        /// <summary>
        /// Task that completes when the close started by PrepareCloseLocked ends; it stays
        /// completed when no close is running.
        /// </summary>
        private Task m_CloseTask = Task.CompletedTask;
        private Task m_CloseObserverTask = Task.CompletedTask;
        private bool m_ClosedObserved;
        /// <summary>
        /// Set when a close is prepared so only one close is started per connection; HandleOpened
        /// clears it.
        /// </summary>
        private bool m_CloseStarted;
        /// <summary>
        /// Set by the parser's power-on event while HandleDataReceived appends a chunk.
        /// </summary>
        private bool m_PowerOnDetected;
        /// <summary>
        /// Set while either cancel path runs; it rejects a second cancel and new submissions until
        /// the cancel finishes.
        /// </summary>
        private bool m_CancelAllInProgress;
        /// <summary>
        /// Counts commands from submission in ExecuteAsync until ExecuteQueuedAsync's finally, so
        /// it includes ones still queued at the gate.
        /// </summary>
        private int m_PendingCommandCount;
        /// <summary>
        /// Starts at 1 for an open transport, or 0 for a closed one, and rises on each reopen that
        /// follows an observed close; commands and data handlers remember the value they began
        /// with, and a mismatch marks them stale.
        /// </summary>
        private int m_ConnectionGeneration;
        /// <summary>
        /// Exception from the last failed close; the close task itself still completes
        /// successfully.
        /// </summary>
        private Exception m_LastCloseException;

        internal FingerprintCommandExecutor(IFingerprintTransport transport) :
            this(transport, new FingerprintStopwatchCommandClock())
        {
        }

        /// <summary>
        /// Wires the parser and transport events. The start state follows the transport: open means
        /// Ready in generation 1, and closed means Closed with m_ClosedObserved set, so the first
        /// Opened counts as a reopen and raises the generation to 1.
        /// </summary>
        internal FingerprintCommandExecutor(
            IFingerprintTransport transport, IFingerprintCommandClock clock)
        {
            m_Transport = transport ?? throw new ArgumentNullException(nameof(transport));
            m_Clock = clock ?? throw new ArgumentNullException(nameof(clock));
            m_Parser = new FingerprintPacketParser(FingerprintProtocolConstants.DefaultMaximumPacketLength);
            m_Parser.PowerOnSignalReceived += HandlePowerOnSignal;
            m_ClosedObserved = !transport.IsOpen;
            if (transport.IsOpen)
            {
                m_State = ExecutorState.Ready;
                m_ConnectionGeneration = 1;
            }
            else m_State = ExecutorState.Closed;
            SubscribeDataHandler();
            m_Transport.Opened += HandleOpened;
            m_Transport.Closed += HandleClosed;
        }

        /// <summary>
        /// True while a command is published as active, from just before its write until completion
        /// or teardown.
        /// </summary>
        internal bool HasActiveWait
        {
            get { lock (m_StateLock) return m_ActiveCommand != null; }
        }

        internal bool IsDesynchronized
        {
            get
            {
                lock (m_StateLock)
                    return m_State == ExecutorState.Desynchronized;
            }
        }

        internal int ConnectionGeneration
        {
            get { lock (m_StateLock) return m_ConnectionGeneration; }
        }

        internal Exception LastCloseException
        {
            get { lock (m_StateLock) return m_LastCloseException; }
        }

        /// <summary>
        /// Awaiting this waits for the transport close started by a desynchronization or dispose;
        /// it finishes even if the close threw, so check LastCloseException.
        /// </summary>
        internal Task CloseTask
        {
            get { lock (m_StateLock) return m_CloseTask; }
        }

        internal Task<FingerprintResult<FingerprintPacket>> ExecuteAsync(
            uint deviceAddress, FingerprintCommand command, byte[] parameters,
            TimeSpan timeout, CancellationToken cancellationToken) =>
            ExecuteAsync(deviceAddress, command, parameters, timeout, null,
                cancellationToken);

        internal int PendingCommandCount =>
            Volatile.Read(ref m_PendingCommandCount);

        /// <summary>
        /// Cancels only the active command, and reports success when there is none.
        /// </summary>
        internal Task<FingerprintResult> CancelCurrentAsync(
            uint deviceAddress, CancellationToken cancellationToken) =>
            CancelCurrentCommandAsync(deviceAddress, cancellationToken, false);

        /// <summary>
        /// Also replaces the session token, so commands still queued at the gate are stopped even
        /// when nothing is active.
        /// </summary>
        internal Task<FingerprintResult> CancelAllAsync(
            uint deviceAddress, CancellationToken cancellationToken) =>
            CancelCurrentCommandAsync(deviceAddress, cancellationToken, true);

        /// <summary>
        /// Marks the active command as cancelled, cancels its token, then waits until its write
        /// attempt has settled so WriteStarted is final. An unwritten command is simply cancelled.
        /// A written one puts the executor in Desynchronized, sends a Cancel packet to the module,
        /// closes the transport and completes the command with the desynchronized result. The
        /// original ExecuteQueuedAsync sees CancelRequested and returns whatever this method put in
        /// Completion.
        /// </summary>
        private async Task<FingerprintResult> CancelCurrentCommandAsync(
            uint deviceAddress, CancellationToken cancellationToken, bool cancelAll)
        {
            CancellationTokenSource previousSession = null;
            ActiveCommand active;
            lock (m_StateLock)
            {
                // A cancel already running, or a disposed executor, makes this call a no-op that
                // reports cancellation.
                if (m_State == ExecutorState.Disposed || m_CancelAllInProgress)
                    return FingerprintResult.Cancelled("命令执行器已释放或取消正在处理。");
                active = m_ActiveCommand;
                if (active == null && !cancelAll)
                    return FingerprintResult.Ok("当前没有活动命令。");
                m_CancelAllInProgress = true;
                // Set under the lock before the token is cancelled, so ExecuteQueuedAsync and
                // HandleDataReceived treat the command as owned by this canceller.
                if (active != null) active.CancelRequested = true;
                if (cancelAll)
                {
                    previousSession = m_SessionCancellation;
                    // New submissions get a fresh token, while the old one is cancelled below and
                    // disposed in finally once nothing here still uses it.
                    m_SessionCancellation = new CancellationTokenSource();
                }
            }

            bool wasSent = false;
            try
            {
                if (active != null)
                {
                    // The token belongs to a linked source that ExecuteQueuedAsync disposes when
                    // it returns, so it may already be disposed here.
                    try { active.Cancellation.Cancel(); }
                    catch (ObjectDisposedException) { }
                }
                previousSession?.Cancel();
                if (active == null) return FingerprintResult.Ok("等待命令已取消。");
                // ExecuteQueuedAsync sets this after WriteAsync returns or fails, so WriteStarted
                // can no longer change when this continues.
                await active.WriteFinished.Task.ConfigureAwait(false);
                lock (m_StateLock)
                {
                    wasSent = active.WriteStarted;
                    // A reopen or dispose during the wait has already torn the session down, so no
                    // Cancel packet is sent on a connection the command never used.
                    if (active.Generation != m_ConnectionGeneration ||
                        m_State == ExecutorState.Disposed)
                        return FingerprintResult.Cancelled("原命令会话已结束。");
                    if (wasSent)
                    {
                        // Setting Desynchronized before the Cancel packet goes out makes
                        // HandleDataReceived drop any late reply to the original command.
                        m_State = ExecutorState.Desynchronized;
                        m_Parser.Reset();
                    }
                }
                if (!wasSent)
                    return FingerprintResult.Ok("未写入的命令已取消。");

                // The Cancel packet carries no parameters and is written directly, without the
                // command gate, because the gate is still held by the command being cancelled.
                byte[] packet = FingerprintPacketBuilder.BuildCommand(
                    deviceAddress, FingerprintCommand.Cancel, Array.Empty<byte>());
                await m_Transport.WriteAsync(packet, cancellationToken)
                    .ConfigureAwait(false);
                return FingerprintResult.Ok("取消指令已发送，原会话需要重新连接。");
            }
            catch (OperationCanceledException)
            {
                return FingerprintResult.Cancelled("发送取消指令已取消。");
            }
            catch (Exception ex)
            {
                return FingerprintResult.Fail(
                    FingerprintError.WriteFailed, "发送取消指令失败。", ex, 0xff);
            }
            finally
            {
                if (active != null)
                {
                    if (wasSent)
                    {
                        // Tears the session down and starts the transport close, then waits for
                        // it, so the caller learns the result only after the connection has been
                        // closed.
                        EnterDesynchronized(active);
                        await CloseTask.ConfigureAwait(false);
                    }
                    // TrySetResult has no effect if a close event or Dispose already completed the
                    // command.
                    active.Completion.TrySetResult(wasSent ?
                        CreateDesynchronizedResult() :
                        FingerprintResult<FingerprintPacket>.Cancelled("命令在写入前取消。"));
                }
                lock (m_StateLock) m_CancelAllInProgress = false;
                previousSession?.Dispose();
            }
        }

        /// <summary>
        /// Validates the arguments and state synchronously and returns ready-made results for a bad
        /// timeout, a desynchronized or closed executor, or a cancel in progress. Only a disposed
        /// executor throws. The deadline is computed here, before queueing, so time spent waiting
        /// for the gate counts against the timeout: with a 5 s timeout and 6 s spent behind another
        /// command, the command ends as a timeout without being written.
        /// </summary>
        internal Task<FingerprintResult<FingerprintPacket>> ExecuteAsync(
            uint deviceAddress, FingerprintCommand command, byte[] parameters,
            TimeSpan timeout, Func<FingerprintPacket, bool> completionPredicate,
            CancellationToken cancellationToken)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            FingerprintApi.Logger.Command(FingerprintLogLevel.Debug, "入队", command,
                "参数长度=" + parameters.Length);
            if (timeout <= TimeSpan.Zero)
                return Task.FromResult(FingerprintResult<FingerprintPacket>.Fail(
                    FingerprintError.InvalidArgument, "命令超时必须大于零。", null, 0xff));
            int generation;
            CancellationToken sessionToken;
            lock (m_StateLock)
            {
                if (m_State == ExecutorState.Disposed)
                    throw new ObjectDisposedException(nameof(FingerprintCommandExecutor));
                if (m_State == ExecutorState.Desynchronized)
                    return Task.FromResult(CreateDesynchronizedResult());
                if (m_State != ExecutorState.Ready || !m_Transport.IsOpen)
                    return Task.FromResult(CreatePortClosedResult());
                if (m_CancelAllInProgress)
                    return Task.FromResult(
                        FingerprintResult<FingerprintPacket>.Cancelled(
                            "全部取消正在处理，命令未提交。"));
                generation = m_ConnectionGeneration;
                // Captured now so a later reopen or cancel-all shows up as a generation mismatch
                // or a cancelled token for this command.
                sessionToken = m_SessionCancellation.Token;
            }
            long deadline = m_Clock.Add(m_Clock.GetTimestamp(), timeout);
            Interlocked.Increment(ref m_PendingCommandCount);
            // The parameters are cloned so that changes the caller makes to its array after this
            // returns cannot alter the queued packet.
            return ExecuteQueuedAsync(deviceAddress, command,
                (byte[])parameters.Clone(), deadline, completionPredicate,
                generation, sessionToken, cancellationToken);
        }

        /// <summary>
        /// Waits for the gate and rechecks the deadline and the session, then publishes the command
        /// as active and writes it. After that it waits for HandleDataReceived, a close or a
        /// canceller to complete it. The linked token combines the caller's token, the session,
        /// dispose and the deadline timer, so any of them stops the wait.
        /// </summary>
        private async Task<FingerprintResult<FingerprintPacket>> ExecuteQueuedAsync(
            uint deviceAddress, FingerprintCommand command, byte[] parameters,
            long deadline, Func<FingerprintPacket, bool> completionPredicate,
            int generation, CancellationToken sessionToken,
            CancellationToken callerCancellation)
        {
            bool gateHeld = false;
            var deadlineCancellation = new CancellationTokenSource();
            var commandStopTokenSource = new CancellationTokenSource();
            Task timerTask = CancelAtDeadlineAsync(
                deadline, deadlineCancellation, commandStopTokenSource.Token);

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                callerCancellation, sessionToken,
                m_DisposeCancellation.Token, deadlineCancellation.Token);
            ActiveCommand active = null;
            try
            {
                try
                {
                    await m_CommandGate.WaitAsync(linked.Token)
                        .ConfigureAwait(false);
                    gateHeld = true;

                    // The deadline can pass while waiting for the gate without the timer's
                    // cancellation having been observed yet, so it is checked again before
                    // anything is written.
                    if (m_Clock.GetRemainingTime(deadline) <= TimeSpan.Zero)
                        return FingerprintResult<FingerprintPacket>.Timeout("操作超时。");

                    lock (m_StateLock)
                    {
                        // Rejects a command whose generation ended or whose executor left Ready
                        // while it waited in the queue.
                        FingerprintResult<FingerprintPacket> unavailableResult =
                            GetUnavailableResultLocked(generation);
                        if (unavailableResult != null)
                            return unavailableResult;
                        active = new ActiveCommand(
                            deviceAddress, command, generation, completionPredicate,
                            linked);
                        m_ActiveCommand = active;
                    }

                    byte[] packet = FingerprintPacketBuilder.BuildCommand(
                        deviceAddress, command, parameters);
                    FingerprintApi.Logger.Command(FingerprintLogLevel.Debug, "开始",
                        command, null);
                    FingerprintApi.Logger.RawPacket("TX", command, packet.Length);
                    // The transport calls MarkWriteStarted as a callback, which records under the
                    // lock that the bytes may now be on the wire.
                    await m_Transport.WriteAsync(packet, linked.Token,
                            () => MarkWriteStarted(active))
                        .ConfigureAwait(false);
                    // Releases a canceller waiting in CancelCurrentCommandAsync; WriteStarted is
                    // final from here.
                    active.WriteFinished.TrySetResult(true);

                    // When a canceller owns the command, its linked token is already cancelled, so
                    // this waits for the result the canceller stores instead.
                    if (active.CancelRequested)
                    {
                        return await active.Completion.Task
                            .ConfigureAwait(false);
                    }
                    return await WaitWithCancellationAsync(
                        active.Completion.Task, linked.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // The checks run in a fixed order: a canceller's result takes precedence, then
                    // any written command desynchronizes the session, and only an unwritten
                    // command is classified by why it stopped.
                    active?.WriteFinished.TrySetResult(true);
                    if (active != null && active.CancelRequested)
                        return await active.Completion.Task.ConfigureAwait(false);
                    if (active != null && active.WriteStarted)
                        return EnterDesynchronized(active);
                    return ClassifyUnsentCancellation(callerCancellation, deadline, generation);
                }
                catch (Exception ex)
                {
                    active?.WriteFinished.TrySetResult(true);
                    if (active != null && active.CancelRequested)
                        return await active.Completion.Task.ConfigureAwait(false);
                    if (active != null && active.WriteStarted)
                        return EnterDesynchronized(active);
                    return FingerprintResult<FingerprintPacket>.Fail(
                        FingerprintError.WriteFailed, "命令写入失败。", ex, 0xff);
                }
            }
            finally
            {
                // Cleanup order matters: the active slot is cleared only if it still holds this
                // command, and the gate is released before the timer is awaited so the next queued
                // command can start without waiting for it.
                Interlocked.Decrement(ref m_PendingCommandCount);
                lock (m_StateLock)
                {
                    if (active != null && ReferenceEquals(m_ActiveCommand, active))
                        m_ActiveCommand = null;
                }
                if (gateHeld) m_CommandGate.Release();
                commandStopTokenSource.Cancel();
                await ObserveTimerAsync(timerTask).ConfigureAwait(false);
                commandStopTokenSource.Dispose();
                deadlineCancellation.Dispose();
            }
        }

        /// <summary>
        /// Marks the executor disposed, stops every queued and active command, and detaches from
        /// the transport and parser. The transport is closed only if the active command had started
        /// writing, because then the connection is out of step; otherwise the transport is left
        /// open. A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            ActiveCommand active;
            CancellationTokenSource session;
            TaskCompletionSource<bool> completion = null;
            lock (m_StateLock)
            {
                if (m_State == ExecutorState.Disposed) return;
                active = m_ActiveCommand;
                m_ActiveCommand = null;
                session = m_SessionCancellation;
                m_State = ExecutorState.Disposed;
                m_Parser.Reset();
                if (active != null && active.WriteStarted)
                    completion = PrepareCloseLocked();
            }
            m_DisposeCancellation.Cancel();
            session.Cancel();
            m_Transport.DataReceived -= m_DataHandler;
            m_Transport.Opened -= HandleOpened;
            m_Transport.Closed -= HandleClosed;
            m_Parser.PowerOnSignalReceived -= HandlePowerOnSignal;
            active?.Completion.TrySetResult(active.WriteStarted ?
                CreateDesynchronizedResult() :
                FingerprintResult<FingerprintPacket>.Cancelled("命令执行器已释放。"));
            StartPreparedClose(completion);
        }

        /// <summary>
        /// Under the lock, a command whose token is already cancelled throws instead of being
        /// marked written. A command that is no longer active, or whose generation has changed,
        /// stays unmarked, so later cleanup treats it as never sent.
        /// </summary>
        private void MarkWriteStarted(ActiveCommand active)
        {
            lock (m_StateLock)
            {
                active.Cancellation.Token.ThrowIfCancellationRequested();
                if (ReferenceEquals(m_ActiveCommand, active) &&
                    active.Generation == m_ConnectionGeneration)
                {
                    active.WriteStarted = true;
                }
            }
        }

        /// <summary>
        /// Moves the current session to Desynchronized: it takes the active command, cancels the
        /// session token, resets the parser, starts a single transport close, and completes the
        /// taken command. A null argument, as in the power-on case with no command, skips the
        /// generation check. A stale command's caller gets the desynchronized result without
        /// touching the new session.
        /// </summary>
        private FingerprintResult<FingerprintPacket> EnterDesynchronized(
            ActiveCommand expectedActive)
        {
            ActiveCommand active;
            CancellationTokenSource session;
            TaskCompletionSource<bool> completion;
            lock (m_StateLock)
            {
                if (expectedActive != null &&
                    expectedActive.Generation != m_ConnectionGeneration)
                    return CreateDesynchronizedResult();
                if (m_State == ExecutorState.Disposed)
                    return expectedActive != null && expectedActive.WriteStarted ?
                        CreateDesynchronizedResult() :
                        FingerprintResult<FingerprintPacket>.Cancelled("命令执行器已释放。");
                if (m_State != ExecutorState.Desynchronized)
                    m_State = ExecutorState.Desynchronized;
                active = m_ActiveCommand;
                m_ActiveCommand = null;
                session = m_SessionCancellation;
                m_Parser.Reset();
                completion = PrepareCloseLocked();
            }
            session.Cancel();
            active?.Completion.TrySetResult(CreateDesynchronizedResult());
            StartPreparedClose(completion);
            return CreateDesynchronizedResult();
        }

        /// <summary>
        /// Must be called under the lock. It returns null when a close has already started on this
        /// connection or the transport is not open; otherwise it publishes a new pending CloseTask
        /// and returns its source for StartPreparedClose.
        /// </summary>
        private TaskCompletionSource<bool> PrepareCloseLocked()
        {
            if (m_CloseStarted || !m_Transport.IsOpen) return null;
            m_CloseStarted = true;
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            m_CloseTask = completion.Task;
            return completion;
        }

        /// <summary>
        /// Called after the lock is released, so the transport's CloseAsync does not run while
        /// m_StateLock is held; a null source means there is nothing to close.
        /// </summary>
        private void StartPreparedClose(TaskCompletionSource<bool> completion)
        {
            if (completion == null) return;
            Task observer = CloseTransportObservedAsync(completion);
            lock (m_StateLock) m_CloseObserverTask = observer;
        }

        /// <summary>
        /// Completes the close task successfully even when CloseAsync throws, storing the exception
        /// instead, so awaiting CloseTask does not throw.
        /// </summary>
        private async Task CloseTransportObservedAsync(
            TaskCompletionSource<bool> completion)
        {
            try
            {
                await m_Transport.CloseAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                completion.TrySetResult(true);
            }
            catch (Exception exception)
            {
                lock (m_StateLock) m_LastCloseException = exception;
                completion.TrySetResult(true);
            }
        }

        /// <summary>
        /// Cancels the deadline source when the clock reaches the deadline. A cancellation is
        /// swallowed only when the command's stop token requested it, so a command that ends before
        /// its deadline stops its timer quietly.
        /// </summary>
        private async Task CancelAtDeadlineAsync(
            long deadline, CancellationTokenSource deadlineCancellation,
            CancellationToken stopToken)
        {
            try
            {
                await m_Clock.DelayUntilAsync(deadline, stopToken)
                    .ConfigureAwait(false);
                deadlineCancellation.Cancel();
            }
            catch (OperationCanceledException) when (stopToken.IsCancellationRequested) { }
        }

        /// <summary>
        /// The order decides between overlapping causes: if the caller cancelled and the deadline
        /// has also passed, the result is Cancelled, not Timeout. An unwritten command that stopped
        /// while the session is still Ready in the same generation was stopped by a cancel-all.
        /// Every other case, such as a close or reopen, is reported as a closed port.
        /// </summary>
        private FingerprintResult<FingerprintPacket> ClassifyUnsentCancellation(
            CancellationToken callerCancellation, long deadline, int generation)
        {
            if (callerCancellation.IsCancellationRequested)
                return FingerprintResult<FingerprintPacket>.Cancelled("操作已取消。");
            if (m_Clock.GetRemainingTime(deadline) <= TimeSpan.Zero)
                return FingerprintResult<FingerprintPacket>.Timeout("操作超时。");
            lock (m_StateLock)
            {
                if (m_State == ExecutorState.Desynchronized)
                    return CreateDesynchronizedResult();
                if (m_State == ExecutorState.Disposed)
                    return FingerprintResult<FingerprintPacket>.Cancelled(
                        "命令执行器已释放。");
                // Still ready in the same session: the stop came from a cancel-all, not a close.
                if (m_State == ExecutorState.Ready && generation == m_ConnectionGeneration)
                    return FingerprintResult<FingerprintPacket>.Cancelled("命令在写入前取消。");
            }
            return CreatePortClosedResult();
        }

        /// <summary>
        /// Returns null only when the executor is Ready, the generation still matches and the
        /// transport is open; otherwise it returns the result to give the caller.
        /// </summary>
        private FingerprintResult<FingerprintPacket> GetUnavailableResultLocked(
            int generation)
        {
            if (m_State == ExecutorState.Desynchronized)
                return CreateDesynchronizedResult();
            if (m_State == ExecutorState.Disposed)
                return FingerprintResult<FingerprintPacket>.Cancelled(
                    "命令执行器已释放。");
            if (m_State != ExecutorState.Ready ||
                generation != m_ConnectionGeneration || !m_Transport.IsOpen)
                return CreatePortClosedResult();
            return null;
        }

        /// <summary>
        /// The lambda captures the generation at the time of subscription, so data raised for an
        /// earlier connection is ignored in HandleDataReceived.
        /// </summary>
        private void SubscribeDataHandler()
        {
            if (m_DataHandler != null) m_Transport.DataReceived -= m_DataHandler;
            int generation = m_ConnectionGeneration;
            m_DataHandler = data => HandleDataReceived(data, generation);
            m_Transport.DataReceived += m_DataHandler;
        }

        /// <summary>
        /// Appends the chunk to the parser and scans the parsed packets for the active command's
        /// acknowledgement. A packet is skipped unless the command has been written and not
        /// cancelled, the packet is an Acknowledge from the same device address, and its payload is
        /// not empty. A zero confirmation code becomes success and any other code a ModuleRejected
        /// failure. The command's completion is set after the lock is released.
        /// </summary>
        private void HandleDataReceived(byte[] data, int generation)
        {
            TaskCompletionSource<FingerprintResult<FingerprintPacket>> completion = null;
            FingerprintResult<FingerprintPacket> result = null;
            FingerprintCommand command = default;
            ActiveCommand powerOnActive = null;
            lock (m_StateLock)
            {
                if (m_State != ExecutorState.Ready || generation != m_ConnectionGeneration)
                    return;
                // Cleared before Append and read after it, so only a power-on signal raised while
                // this chunk is appended counts; the packets of that chunk are not read.
                m_PowerOnDetected = false;
                m_Parser.Append(data);
                if (m_PowerOnDetected) powerOnActive = m_ActiveCommand;
                else while (m_Parser.TryReadPacket(out FingerprintPacket packet))
                {
                    if (m_ActiveCommand == null ||
                        m_ActiveCommand.CancelRequested ||
                        !m_ActiveCommand.WriteStarted ||
                        packet.PacketType != FingerprintPacketType.Acknowledge ||
                        packet.DeviceAddress != m_ActiveCommand.DeviceAddress ||
                        packet.Payload.Length == 0 ||
                        m_ActiveCommand.Generation != m_ConnectionGeneration)
                        continue;

                    result = packet.RawConfirmationCode == 0 ?
                        FingerprintResult<FingerprintPacket>.Ok(packet, "") :
                        FingerprintResult<FingerprintPacket>.Fail(
                            FingerprintError.ModuleRejected,
                            packet.ConfirmationCode.ToChineseDescription(), null,
                            packet.RawConfirmationCode);
                    // The completion predicate is consulted only for successful acknowledgements;
                    // a false result keeps the command active and goes on to the next packet,
                    // while a rejection completes it at once.
                    if (result.Success && !m_ActiveCommand.IsComplete(packet))
                        continue;
                    command = m_ActiveCommand.Command;
                    completion = m_ActiveCommand.Completion;
                    // Clearing the active slot here makes any later matching packets in the same
                    // chunk skipped.
                    m_ActiveCommand = null;
                    break;
                }
            }
            if (m_PowerOnDetected)
            {
                // A power-on means the module restarted mid-session, so the active command, if
                // any, fails and the transport is closed.
                EnterDesynchronized(powerOnActive);
                return;
            }
            if (completion != null)
            {
                FingerprintApi.Logger.Command(
                    result.Success ? FingerprintLogLevel.Info :
                    FingerprintLogLevel.Error, "完成", command, result.Message);
            }
            completion?.TrySetResult(result);
        }

        private void HandlePowerOnSignal() => m_PowerOnDetected = true;

        /// <summary>
        /// Acts only after a close has been observed, so a repeated Opened leaves a live session
        /// alone. It starts a new session with a fresh token, a cleared parser and close
        /// bookkeeping, a higher generation and a new data handler; the old token is disposed after
        /// the lock is released.
        /// </summary>
        private void HandleOpened()
        {
            CancellationTokenSource oldSession;
            lock (m_StateLock)
            {
                if (m_State == ExecutorState.Disposed || !m_ClosedObserved) return;
                oldSession = m_SessionCancellation;
                m_SessionCancellation = new CancellationTokenSource();
                m_Parser.Reset();
                m_ActiveCommand = null;
                m_State = ExecutorState.Ready;
                m_ClosedObserved = false;
                m_CloseStarted = false;
                m_LastCloseException = null;
                m_CloseTask = Task.CompletedTask;
                m_CloseObserverTask = Task.CompletedTask;
                m_ConnectionGeneration++;
                SubscribeDataHandler();
            }
            oldSession.Dispose();
        }

        /// <summary>
        /// A close while a written command is active, or while already desynchronized, leaves the
        /// executor Desynchronized until the next Opened; otherwise it is Closed. Either way queued
        /// commands are stopped through the session token, and the active command completes as
        /// desynchronized or port-closed.
        /// </summary>
        private void HandleClosed()
        {
            ActiveCommand active;
            CancellationTokenSource session;
            bool wasSent;
            lock (m_StateLock)
            {
                if (m_State == ExecutorState.Disposed) return;
                active = m_ActiveCommand;
                wasSent = active != null && active.WriteStarted;
                m_ActiveCommand = null;
                session = m_SessionCancellation;
                m_ClosedObserved = true;
                m_Parser.Reset();
                if (wasSent || m_State == ExecutorState.Desynchronized)
                    m_State = ExecutorState.Desynchronized;
                else m_State = ExecutorState.Closed;
            }
            session.Cancel();
            if (active != null)
            {
                active.Completion.TrySetResult(wasSent ?
                CreateDesynchronizedResult() : CreatePortClosedResult());
            }
        }

        private static FingerprintResult<FingerprintPacket> CreateDesynchronizedResult() =>
            FingerprintResult<FingerprintPacket>.Fail(
                FingerprintError.ProtocolDesynchronized, DesynchronizedMessage,
                null, 0xff);

        private static FingerprintResult<FingerprintPacket> CreatePortClosedResult() =>
            FingerprintResult<FingerprintPacket>.Fail(
                FingerprintError.PortClosed, "Transport 已关闭。",
                null, 0xff);

        /// <summary>
        /// Races the task against the token and throws OperationCanceledException if the token
        /// wins, leaving the task itself running; a token that is already cancelled invokes the
        /// registration at once.
        /// </summary>
        private static async Task<T> WaitWithCancellationAsync<T>(
            Task<T> task, CancellationToken cancellationToken)
        {
            var cancellation = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancellation.TrySetResult(true)))
            {
                Task completed = await Task.WhenAny(task, cancellation.Task)
                    .ConfigureAwait(false);
                if (!ReferenceEquals(task, completed))
                    throw new OperationCanceledException(cancellationToken);
            }
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Swallows cancellation so a timer stopped by its stop token does not fail the cleanup in
        /// ExecuteQueuedAsync.
        /// </summary>
        private static async Task ObserveTimerAsync(Task timerTask)
        {
            try { await timerTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        private enum ExecutorState { Closed, Ready, Desynchronized, Disposed }

        /// <summary>
        /// State for one published command. Cancellation is the linked source owned by
        /// ExecuteQueuedAsync, WriteFinished releases a waiting canceller, and Completion carries
        /// the final result from whichever path finishes the command first.
        /// </summary>
        private sealed class ActiveCommand
        {
            private readonly Func<FingerprintPacket, bool> m_CompletionPredicate;

            internal TaskCompletionSource<bool> WriteFinished { get; } =
                new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

            internal ActiveCommand(
                uint deviceAddress, FingerprintCommand command, int generation,
                Func<FingerprintPacket, bool> completionPredicate,
                CancellationTokenSource cancellation)
            {
                DeviceAddress = deviceAddress;
                Command = command;
                Generation = generation;
                Cancellation = cancellation;
                m_CompletionPredicate = completionPredicate;
                Completion = new TaskCompletionSource<FingerprintResult<FingerprintPacket>>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }

            internal uint DeviceAddress { get; }
            internal FingerprintCommand Command { get; }
            internal int Generation { get; }
            /// <summary>
            /// Written under m_StateLock in MarkWriteStarted and read under it by the close, cancel
            /// and data paths.
            /// </summary>
            internal bool WriteStarted { get; set; }
            /// <summary>
            /// Volatile because ExecuteQueuedAsync reads it without the lock after the write.
            /// </summary>
            internal volatile bool CancelRequested;
            internal CancellationTokenSource Cancellation { get; }
            internal TaskCompletionSource<FingerprintResult<FingerprintPacket>>
                Completion { get; }

            /// <summary>
            /// No predicate means the first successful acknowledgement completes the command.
            /// </summary>
            internal bool IsComplete(FingerprintPacket packet) =>
                m_CompletionPredicate == null || m_CompletionPredicate(packet);
        }
    }
}
