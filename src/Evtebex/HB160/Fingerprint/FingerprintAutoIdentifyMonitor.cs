/*
 * Runs repeated identify commands in the background and reports their results to listeners. Start
 * launches RunLoopAsync, StopAsync cancels the loop and waits for it to finish, and every state
 * change goes through one lock. Results reach listeners through Dispatcher rather than directly
 * from the loop. A cooldown follows a match, and a separate retry delay follows a miss. An
 * unexpected exception ends the loop and leaves the monitor Faulted, with LastError set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintAutoIdentifyOptions
    {
        public byte SecurityLevel { get; set; } = 3;
        public ushort StartPage { get; set; } = 0xFFFF;
        public ushort PageCount { get; set; } = 3;
        public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMilliseconds(200);
        public TimeSpan SuccessCooldown { get; set; } = TimeSpan.FromSeconds(1);
        public bool NotifyFailures { get; set; }

        /// <summary>
        /// Zero is allowed and makes the loop issue the next identify immediately.
        /// </summary>
        internal void ValidateTimings()
        {
            if (RetryDelay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(RetryDelay));
            if (SuccessCooldown < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(SuccessCooldown));
        }
    }

    public sealed class FingerprintIdentifyInfo
    {
        internal FingerprintIdentifyInfo(ushort pageId, ushort score)
        {
            PageId = pageId;
            Score = score;
        }

        public ushort PageId { get; }
        public ushort Score { get; }
    }

    public sealed class FingerprintAutoIdentifyMonitor : IDisposable
    {
        private readonly FingerprintRecognitionService recognition;
        private readonly object gate = new object();
        private readonly ValueListenerList<FingerprintResult<FingerprintIdentifyInfo>> resultListeners = new ValueListenerList<FingerprintResult<FingerprintIdentifyInfo>>();
        private Task loopTask = Task.CompletedTask;
        private CancellationTokenSource cancellation;
        private FingerprintMonitorState state = FingerprintMonitorState.Stopped;
        private bool disposed;

        /// <summary>
        /// Every listener notification passes through this delegate, which defaults to
        /// FingerprintApi.RunOnOwnerThread.
        /// </summary>
        internal Action<Action> Dispatcher { get; set; } = FingerprintApi.RunOnOwnerThread;

        internal FingerprintAutoIdentifyMonitor(FingerprintRecognitionService recognition)
        {
            this.recognition = recognition ?? throw new ArgumentNullException(nameof(recognition));
        }

        public IFingerprintListener<FingerprintResult<FingerprintIdentifyInfo>> OnAutoIdentifyResult => resultListeners;
        public FingerprintMonitorState State
        {
            get
            {
                lock (gate) return state;
            }
        }

        /// <summary>
        /// Stopping counts as running because the loop may still be finishing its last command.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                FingerprintMonitorState currentState = State;
                return currentState == FingerprintMonitorState.Detecting || currentState == FingerprintMonitorState.Stopping;
            }
        }

        public string LastError { get; private set; }

        /// <summary>
        /// Negative timings throw instead of returning a failed result, and this check runs even on
        /// a disposed monitor. Starting while Detecting or Stopping returns Ok without a second
        /// loop. Both Stopped and Faulted allow a fresh start.
        /// </summary>
        public FingerprintResult Start(FingerprintAutoIdentifyOptions options = null)
        {
            options = options ?? new FingerprintAutoIdentifyOptions();
            options.ValidateTimings();
            lock (gate)
            {
                if (disposed) return FingerprintResult.Fail(FingerprintError.InvalidLifecycleState, "持续检测器已释放。");
                if (state == FingerprintMonitorState.Detecting || state == FingerprintMonitorState.Stopping)
                {
                    return FingerprintResult.Ok("持续检测已经在运行。");
                }

                // Releases the source left behind by a faulted loop before a new one is made.
                cancellation?.Dispose();
                LastError = null;
                cancellation = new CancellationTokenSource();
                state = FingerprintMonitorState.Detecting;
                // loopTask is assigned inside the lock, so StopAsync always sees the task that
                // belongs to the current cancellation source.
                loopTask = RunLoopAsync(options, cancellation.Token);
            }

            return FingerprintResult.Ok("持续自动识别已启动。");
        }

        public async Task<FingerprintResult> StopAsync()
        {
            CancellationTokenSource currentCancellation;
            Task currentLoop;
            lock (gate)
            {
                // A Faulted monitor is not Stopped, so this call also resets it to Stopped and
                // releases its source.
                if (state == FingerprintMonitorState.Stopped) return FingerprintResult.Ok("持续检测未运行。 ");
                state = FingerprintMonitorState.Stopping;
                currentCancellation = cancellation;
                currentLoop = loopTask;
            }

            // The loop swallows its own requested cancellation, so awaiting it normally completes
            // without throwing.
            currentCancellation?.Cancel();
            try
            {
                await currentLoop.ConfigureAwait(false);
                return FingerprintResult.Ok("持续自动识别已停止。");
            }
            catch (OperationCanceledException)
            {
                return FingerprintResult.Cancelled("停止持续自动识别已取消。");
            }
            finally
            {
                // Runs even if the await fails, so a later Start is never blocked by a stale
                // Stopping state. A source replaced by a Start since this stop began belongs to
                // the new loop and is left to it.
                lock (gate)
                {
                    if (ReferenceEquals(cancellation, currentCancellation))
                    {
                        state = FingerprintMonitorState.Stopped;
                        cancellation?.Dispose();
                        cancellation = null;
                    }
                }
            }
        }

        /// <summary>
        /// Cancels and releases the source without waiting for the loop and without changing State.
        /// The disposed flag also keeps notifications that are already dispatched from reaching
        /// listeners.
        /// </summary>
        public void Dispose()
        {
            CancellationTokenSource currentCancellation;
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                currentCancellation = cancellation;
                // Cleared so a later StopAsync does not cancel the source released below.
                cancellation = null;
            }

            currentCancellation?.Cancel();
            currentCancellation?.Dispose();
        }

        private async Task RunLoopAsync(FingerprintAutoIdentifyOptions options, CancellationToken cancellationToken)
        {
            try
            {
                // With the default options, a miss waits 200 ms before the next attempt and a
                // match waits 1 s. Misses reach listeners only when NotifyFailures is set.
                while (!cancellationToken.IsCancellationRequested)
                {
                    FingerprintResult<FingerprintIdentifyInfo> identifyResult = await recognition
                        .IdentifyAsync(options.SecurityLevel, options.StartPage, options.PageCount, cancellationToken)
                        .ConfigureAwait(false);

                    if (identifyResult.Success || options.NotifyFailures)
                    {
                        // The closure rechecks disposal and cancellation when it actually runs,
                        // because a dispatched call may execute after Stop or Dispose.
                        Dispatcher(() =>
                        {
                            if (!disposed && !cancellationToken.IsCancellationRequested) resultListeners.RaiseAll(identifyResult);
                        });
                    }

                    TimeSpan delay = identifyResult.Success ? options.SuccessCooldown : options.RetryDelay;
                    if (delay > TimeSpan.Zero)
                        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Any exception other than the requested cancellation ends the loop and marks the
                // monitor Faulted. Only the exception message is kept.
                lock (gate)
                {
                    LastError = exception.Message;
                    state = FingerprintMonitorState.Faulted;
                }
            }
        }
    }
}
