/*
 * Exposes the fingerprint module as one static facade, forwarding each command to the device of
 * the currently attached manager, grouped into enrollment, recognition, memory, security, system,
 * transfer and user-management services. AttachManager and DetachManager, both run under the gate
 * lock, set and clear the shared manager reference, the owner thread id and the initialization
 * task that WaitUntilInitializedAsync waits on. Every awaitable method needs an attached manager
 * with a device and otherwise throws InvalidOperationException at call time. Each callback variant
 * runs its awaitable twin through one of the two RunAsync overloads, which turn exceptions into
 * failed results and pass the callback to RunOnOwnerThread. Callbacks produced off the owner
 * thread wait in a queue until DrainPendingActions is called on that thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint
{
    /// <summary>
    /// HB160 指纹模块 SDK 的核心对外 API。
    ///
    /// 所有 <c>...Async()</c> 方法均返回 <see cref="Task"/>；所有回调式同名方法在操作完成后
    /// 将结果投递到注册管理器的线程执行，操作中抛出的异常会被转换为失败的 <see cref="FingerprintResult"/>。
    /// </summary>
    public static class FingerprintApi
    {
        /// <summary>
        /// Lock object that makes the swap of moduleManager, mainThreadId and initializationSource
        /// one step for WaitUntilInitializedAsync, so a waiter never reads a half-updated set of
        /// the three.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Completed by AttachManager, and replaced by a fresh uncompleted source on DetachManager,
        /// so each attach and detach cycle has its own task for waiters to await.
        /// </summary>
        static TaskCompletionSource<bool> initializationSource = CreateInitializationSource();
        static FingerprintModuleManager moduleManager;
        /// <summary>
        /// Id of the thread that last called AttachManager; 0 after a detach. RunOnOwnerThread and
        /// DrainPendingActions compare against it to decide between running a callback inline and
        /// queueing it.
        /// </summary>
        static int mainThreadId;
        /// <summary>
        /// Filled from thread-pool threads, where both RunAsync overloads resume after
        /// ConfigureAwait(false), and emptied on the owner thread, so it must be a concurrent
        /// queue.
        /// </summary>
        static readonly ConcurrentQueue<Action> callbackQueue = new ConcurrentQueue<Action>();

        static FingerprintLogger logger = new FingerprintLogger();

        /// <summary>SDK 内部调试日志记录器。</summary>
        public static FingerprintLogger Logger => logger;

        /// <summary>获取当前模块是否已经初始化完成。</summary>
        public static bool IsInitialized
        {
            // Both the manager and its Device must exist; a manager that is attached but has no
            // device yet still counts as not initialized, which matches the check in GetDevice.
            get { var manager = moduleManager; return manager != null && manager.Device != null; }
        }

        /// <summary>设备打开事件监听器。</summary>
        public static IFingerprintListener OnOpened => RequireManager().OnOpened;

        /// <summary>设备关闭事件监听器。</summary>
        public static IFingerprintListener OnClosed => RequireManager().OnClosed;

        /// <summary>错误事件监听器。</summary>
        public static IFingerprintListener<Exception> OnError => RequireManager().OnError;

        /// <summary>自动识别结果事件监听器。</summary>
        public static IFingerprintListener<FingerprintResult<FingerprintIdentifyInfo>> OnAutoIdentifyResult => RequireManager().OnAutoIdentifyResult;

        /// <summary>
        /// Backs the listener properties above, so reading OnOpened, OnClosed, OnError or
        /// OnAutoIdentifyResult before initialization throws instead of returning null.
        /// </summary>
        static FingerprintModuleManager RequireManager()
        {
            var manager = moduleManager;
            if (manager == null || manager.Device == null)
            {
                throw new InvalidOperationException("FingerprintModuleManager 尚未初始化。");
            }

            return manager;
        }

        /// <summary>获取设备当前是否已打开。</summary>
        public static bool IsOpen
        {
            // Needs only a manager, not a device, and returns false instead of throwing when
            // nothing is attached.
            get { var manager = moduleManager; return manager != null && manager.IsOpen; }
        }

        /// <summary>
        /// 取消当前通过本 SDK 发出的所有未完成命令。
        /// </summary>
        /// <param name="cancellationToken">控制取消操作本身的取消令牌。</param>
        /// <returns>取消操作结果。</returns>
        public static Task<FingerprintResult> CancelAllAsync(CancellationToken cancellationToken = default)
        {
            // GetDevice runs before any task exists, so an uninitialized SDK makes this call throw
            // synchronously rather than return a faulted task.
            return GetDevice().CancelAllAsync(cancellationToken);
        }

        /// <summary>
        /// 回调式取消所有未完成命令。操作成功或失败时均调用回调，不抛出异常。
        /// </summary>
        public static void CancelAll(Action<FingerprintResult> completed)
        {
            // The callback form always passes the default token, so it cannot be cancelled from
            // outside; the same holds for every callback overload below.
            RunAsync(() => CancelAllAsync(), completed);
        }

        /// <summary>返回当前待处理的命令数量。</summary>
        public static int PendingCommandCount => moduleManager?.Device?.PendingCommandCount ?? 0;

        /// <summary>返回当前识别监控状态。</summary>
        public static FingerprintMonitorState MonitorState => moduleManager?.Device?.AutoIdentifyMonitor?.State ?? default(FingerprintMonitorState);

        /// <summary>
        /// 同步初始化指纹模块入口。
        /// 已初始化即返回成功，未初始化则触发一次初始化尝试。
        /// </summary>
        public static FingerprintResult Initialize()
        {
            // Fast path: when already initialized, the manager singleton is not touched at all.
            if (IsInitialized)
            {
                return FingerprintResult.Ok("FingerprintApi 已初始化。");
            }

            try
            {
                // The property is read only for its side effect and its value is discarded;
                // whether a manager gets attached during this read depends on the manager class.
                _ = FingerprintModuleManager.Instance;
                // Rechecked after the read because the accessor may return without having attached
                // a device; that case is reported as NotInitialized instead of success.
                return IsInitialized
                    ? FingerprintResult.Ok("FingerprintApi 已初始化。")
                    : FingerprintResult.Fail(FingerprintError.NotInitialized, "FingerprintModuleManager 初始化未完成。");
            }
            catch (Exception exception)
            {
                // Any exception from the accessor becomes a NotInitialized failure carrying the
                // exception, so Initialize never throws to its caller.
                return FingerprintResult.Fail(FingerprintError.NotInitialized, "FingerprintApi 初始化失败。", exception);
            }
        }

        /// <summary>
        /// Must be called on the thread that will later call DrainPendingActions, because that
        /// thread's id becomes the owner id used to route callbacks.
        /// </summary>
        internal static void AttachManager(FingerprintModuleManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException(nameof(manager));
            }

            lock (gate)
            {
                // Assigned inside the lock together with the owner id, so a waiter that takes gate
                // sees either the old state or the complete new state.
                moduleManager = manager;
                mainThreadId = Thread.CurrentThread.ManagedThreadId;
                // TrySetResult rather than SetResult: a second attach without a detach between
                // them finds the source already completed and only replaces the manager and owner
                // id.
                initializationSource.TrySetResult(true);
            }

            // Logged after the lock is released so the logger never runs while gate is held.
            Logger.Write(FingerprintLogLevel.Info, "Lifecycle", "FingerprintApi 已完成初始化。");
        }

        /// <summary>
        /// Compares references, so a manager that is no longer the attached one cannot clear a
        /// newer manager that replaced it.
        /// </summary>
        internal static void DetachManager(FingerprintModuleManager manager)
        {
            lock (gate)
            {
                if (ReferenceEquals(moduleManager, manager))
                {
                    moduleManager = null;
                    // The fresh source is installed before the old one is completed, so a waiter
                    // that wakes and retakes gate gets an uncompleted task to await rather than
                    // spinning on the finished one.
                    var previous = initializationSource;
                    initializationSource = CreateInitializationSource();
                    // Completing the old task wakes waiters parked on it; they loop, find
                    // IsInitialized false, and wait again on the new source.
                    previous.TrySetResult(true);
                    // With the owner id reset, RunOnOwnerThread queues callbacks instead of
                    // running them inline, and DrainPendingActions accepts being called from any
                    // thread.
                    mainThreadId = 0;
                }
            }
        }

        /// <summary>
        /// 等待指纹模块初始化完成。
        /// </summary>
        public static async Task<FingerprintResult> WaitUntilInitializedAsync(CancellationToken cancellationToken = default)
        {
            // Turns the token into a task that WhenAny can watch; continuations run asynchronously
            // so cancelling the token does not resume this loop inline on the thread that called
            // Cancel.
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The registration is disposed when the method returns on any path, so a long-lived
            // token does not keep this source alive.
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                // A wake-up can come from a detach as well as an attach, so each wake rechecks the
                // state under the lock instead of trusting the completed task.
                while (true)
                {
                    Task ready;
                    lock (gate)
                    {
                        // Cancellation is checked first: a token already cancelled at entry
                        // returns Cancelled even if the module is initialized.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return FingerprintResult.Cancelled();
                        }

                        if (IsInitialized)
                        {
                            return FingerprintResult.Ok("FingerprintApi 已初始化。");
                        }

                        // The current source's task is read under the lock so it belongs to the
                        // same state that IsInitialized was just checked against.
                        ready = initializationSource.Task;
                    }

                    // Neither task can fault, so WhenAny does not throw here; its result is
                    // ignored and the next pass through the loop decides what to return.
                    await Task.WhenAny(ready, cancelled.Task).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The InvalidOperationException thrown here is the exception that MapExceptionToErrorCode
        /// reports as NotInitialized when a callback variant is used too early.
        /// </summary>
        internal static FingerprintDevice GetDevice()
        {
            // Each field is read once, so a detach on another thread cannot null it between the
            // check and the return.
            var manager = moduleManager;
            var device = manager != null ? manager.Device : null;
            if (device == null)
            {
                throw new InvalidOperationException("FingerprintModuleManager 尚未完成初始化，请先等待 WaitUntilInitializedAsync。");
            }

            return device;
        }

        /// <summary>
        /// A null callback is dropped without error. On the owner thread the callback runs
        /// synchronously before this method returns, so exceptions from it reach the caller; queued
        /// callbacks instead get the logging in DrainPendingActions.
        /// </summary>
        internal static void RunOnOwnerThread(Action callback)
        {
            if (callback == null)
            {
                return;
            }

            // Any thread whose id differs from the recorded owner id, including every thread after
            // a detach has reset it to 0, takes the queue path below.
            if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
            {
                callback();
            }
            else
            {
                callbackQueue.Enqueue(callback);
            }
        }

        /// <summary>
        /// 在注册管理器的线程上执行所有待执行的回调。
        /// </summary>
        internal static void DrainPendingActions()
        {
            // Called from a thread that is not the owner while an owner is set, this does nothing
            // and leaves the queue untouched; with no owner it drains on whatever thread calls it.
            if (mainThreadId == 0 || Thread.CurrentThread.ManagedThreadId == mainThreadId)
            {
                // Keeps dequeuing until the queue is empty, so callbacks enqueued while draining,
                // even by a callback that is running, are executed in the same call.
                while (callbackQueue.TryDequeue(out var callback))
                {
                    try
                    {
                        // Each callback is isolated: a throwing callback is logged and the loop
                        // continues with the rest of the queue.
                        callback();
                    }
                    catch (Exception exception)
                    {
                        Logger.Write(FingerprintLogLevel.Error, "Callback", "SDK 回调执行异常。", exception);
                    }
                }
            }
        }

        static TaskCompletionSource<bool> CreateInitializationSource()
        {
            // Asynchronous continuations keep waiters from resuming inline on the thread that
            // calls TrySetResult, which in AttachManager and DetachManager is holding gate at that
            // moment.
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // ---- 模板生成与存储 ----

        /// <summary>
        /// 生成模板特征。
        /// </summary>
        public static Task<FingerprintResult> GenerateTemplateAsync(CancellationToken cancellationToken = default)
        {
            // Forwards to the enrollment service; as with every forward here, GetDevice throws
            // synchronously if the device is missing.
            return GetDevice().Enrollment.GenerateTemplateAsync(cancellationToken);
        }

        /// <summary>
        /// 将指定缓冲区的模板存储到指定页。
        /// </summary>
        public static Task<FingerprintResult> StoreTemplateAsync(byte bufferId, ushort pageId, CancellationToken cancellationToken = default)
        {
            // bufferId and pageId are passed through unchecked; any range rules belong to the
            // enrollment service.
            return GetDevice().Enrollment.StoreTemplateAsync(bufferId, pageId, cancellationToken);
        }

        /// <summary>
        /// 执行录入流程并将模板存储到指定页。
        /// </summary>
        public static Task<FingerprintResult> EnrollAsync(ushort pageId, byte enrollCount = 4, ushort parameter = 0x0013,
            CancellationToken cancellationToken = default)
        {
            // The defaults, four enroll rounds and parameter 0x0013, are passed through unchanged
            // and are the values used by the short Enroll callback overload.
            return GetDevice().Enrollment.EnrollAsync(pageId, enrollCount, parameter, cancellationToken);
        }

        /// <summary>
        /// 取消当前设备命令。
        /// </summary>
        public static Task<FingerprintResult> CancelAsync(CancellationToken cancellationToken = default)
        {
            // Unlike CancelAllAsync, which goes through the device itself, this sends the cancel
            // through SessionService.
            return GetDevice().SessionService.CancelAsync(cancellationToken);
        }

        /// <summary>
        /// 回调式生成模板特征。
        /// </summary>
        public static void GenerateTemplate(Action<FingerprintResult> completed)
        {
            // Calls GenerateTemplateAsync with the default token; the callback receives either the
            // device result or a mapped failure.
            RunAsync(() => GenerateTemplateAsync(), completed);
        }

        /// <summary>
        /// 回调式存储模板。
        /// </summary>
        public static void StoreTemplate(byte bufferId, ushort pageId, Action<FingerprintResult> completed)
        {
            RunAsync(() => StoreTemplateAsync(bufferId, pageId), completed);
        }

        /// <summary>
        /// 回调式执行录入。
        /// </summary>
        public static void Enroll(ushort pageId, Action<FingerprintResult> completed)
        {
            // Uses EnrollAsync's defaults, so this is the same as calling the longer overload with
            // enrollCount 4 and parameter 0x0013.
            RunAsync(() => EnrollAsync(pageId), completed);
        }

        /// <summary>
        /// 回调式执行录入。
        /// 对齐 <see cref="EnrollAsync(ushort, byte, ushort, CancellationToken)"/>（默认 enrollCount 0x04），
        /// 用于指定录入次数与参数的场景。
        /// </summary>
        public static void Enroll(ushort pageId, byte enrollCount, ushort parameter, Action<FingerprintResult> completed)
        {
            // Passes explicit count and parameter; these captured values are read only when
            // RunAsync invokes the lambda.
            RunAsync(() => EnrollAsync(pageId, enrollCount, parameter), completed);
        }

        /// <summary>
        /// 回调式取消当前命令。
        /// </summary>
        public static void Cancel(Action<FingerprintResult> completed)
        {
            // Callback form of the single-command cancel, not of CancelAll.
            RunAsync(() => CancelAsync(), completed);
        }
        /// <summary>
        /// 异步打开指纹设备。
        /// </summary>
        public static async Task<FingerprintResult> OpenAsync(CancellationToken cancellationToken = default)
        {
            // Checks only the manager, not the device, and reports a missing manager as a
            // TransportUnavailable failure instead of throwing the way GetDevice-based calls do.
            var manager = moduleManager;
            if (manager == null)
            {
                return FingerprintResult.Fail(FingerprintError.TransportUnavailable, "FingerprintModuleManager 尚未初始化。");
            }

            // ConfigureAwait(false) means the code after this await may run on a pool thread; the
            // Open callback variant moves the result back to the owner thread.
            return await manager.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// 异步关闭指纹设备。
        /// </summary>
        public static async Task<FingerprintResult> CloseAsync(CancellationToken cancellationToken = default)
        {
            // Closing with no manager attached counts as success, so shutdown code can call Close
            // without checking IsInitialized first.
            var manager = moduleManager;
            if (manager == null)
            {
                return FingerprintResult.Ok("设备未初始化。");
            }

            return await manager.CloseAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// 回调式打开设备。
        /// </summary>
        public static void Open(Action<FingerprintResult> completed)
        {
            // OpenAsync itself never throws for a missing manager, so the callback in that case
            // gets the TransportUnavailable failure rather than a mapped NotInitialized.
            RunAsync(() => OpenAsync(), completed);
        }

        /// <summary>
        /// 回调式关闭设备。
        /// </summary>
        public static void Close(Action<FingerprintResult> completed)
        {
            // Returns the Ok result from CloseAsync when no manager is attached.
            RunAsync(() => CloseAsync(), completed);
        }

        // ---- 寄存器、记事本与录入图像 ----

        /// <summary>
        /// 写入系统寄存器。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> WriteRegisterAsync(byte[] parameters, CancellationToken cancellationToken = default) => GetDevice().Memory.WriteRegisterAsync(parameters, cancellationToken);

        /// <summary>
        /// 写入系统记事本。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> WriteNotepadAsync(byte[] parameters, CancellationToken cancellationToken = default) => GetDevice().Memory.WriteNotepadAsync(parameters, cancellationToken);

        /// <summary>
        /// 读取系统记事本。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> ReadNotepadAsync(byte[] parameters, CancellationToken cancellationToken = default) => GetDevice().Memory.ReadNotepadAsync(parameters, cancellationToken);

        /// <summary>
        /// 获取录入图像。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> GetEnrollImageAsync(CancellationToken cancellationToken = default) => GetDevice().Memory.GetEnrollImageAsync(cancellationToken);

        /// <summary>
        /// 回调式写入系统寄存器。
        /// </summary>
        public static void WriteRegister(byte[] parameters, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => WriteRegisterAsync(parameters), completed);

        /// <summary>
        /// 回调式写入系统记事本。
        /// </summary>
        public static void WriteNotepad(byte[] parameters, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => WriteNotepadAsync(parameters), completed);

        /// <summary>
        /// 回调式读取系统记事本。
        /// </summary>
        public static void ReadNotepad(byte[] parameters, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => ReadNotepadAsync(parameters), completed);

        /// <summary>
        /// 回调式获取录入图像。
        /// </summary>
        public static void GetEnrollImage(Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => GetEnrollImageAsync(), completed);

        // ---- 采图与识别 ----

        /// <summary>
        /// 采集指纹图像。
        /// </summary>
        public static Task<FingerprintResult> CaptureImageAsync(CancellationToken cancellationToken = default)
        {
            // Capture only fills the device's image; turning it into a feature is a separate call
            // through GenerateFeatureAsync.
            return GetDevice().Recognition.CaptureImageAsync(cancellationToken);
        }

        /// <summary>
        /// 回调式采集图像。
        /// </summary>
        public static void CaptureImage(Action<FingerprintResult> completed)
        {
            // Callback form of CaptureImageAsync, routed through the non-generic RunAsync like the other
            // non-generic results.
            RunAsync(() => CaptureImageAsync(), completed);
        }

        /// <summary>
        /// 精确对比两个特征缓冲区。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> MatchAsync(byte firstBuffer, byte secondBuffer, CancellationToken cancellationToken = default) => GetDevice().Recognition.MatchAsync(firstBuffer, secondBuffer, cancellationToken);

        /// <summary>
        /// 在指定页范围内搜索模板。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> SearchAsync(byte securityLevel, ushort startPage, ushort pageCount, CancellationToken cancellationToken = default) => GetDevice().Recognition.SearchAsync(securityLevel, startPage, pageCount, cancellationToken);

        /// <summary>
        /// 将指定页模板加载到指定缓冲区。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> LoadTemplateAsync(byte bufferId, ushort pageId, CancellationToken cancellationToken = default) => GetDevice().Recognition.LoadTemplateAsync(bufferId, pageId, cancellationToken);

        /// <summary>
        /// 检测手指并识别。
        /// 默认参数 startPage=0xFFFF, pageCount=0x0003, securityLevel=0x03。
        /// </summary>
        public static Task<FingerprintResult<FingerprintIdentifyInfo>> IdentifyAsync(byte securityLevel = 3, ushort startPage = 0xFFFF, ushort pageCount = 0x0003, CancellationToken cancellationToken = default) => GetDevice().Recognition.IdentifyAsync(securityLevel, startPage, pageCount, cancellationToken);

        /// <summary>
        /// 回调式检测手指并识别。
        /// </summary>
        public static void Identify(Action<FingerprintResult<FingerprintIdentifyInfo>> completed) => RunAsync(() => IdentifyAsync(), completed);

        /// <summary>
        /// 回调式检测手指并识别（自定义范围参数）。
        /// </summary>
        public static void Identify(byte securityLevel, ushort startPage, ushort pageCount, Action<FingerprintResult<FingerprintIdentifyInfo>> completed) => RunAsync(() => IdentifyAsync(securityLevel, startPage, pageCount), completed);

        /// <summary>
        /// 在全库中搜索当前采图。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> SearchCurrentFingerprintAsync(CancellationToken cancellationToken = default) => GetDevice().Recognition.SearchCurrentFingerprintAsync(cancellationToken);

        /// <summary>
        /// 读取图像信息。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> GetImageInfoAsync(CancellationToken cancellationToken = default) => GetDevice().Recognition.GetImageInfoAsync(cancellationToken);

        /// <summary>
        /// 回调式读取图像信息。
        /// </summary>
        public static void GetImageInfo(Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => GetImageInfoAsync(), completed);

        /// <summary>
        /// 回调式全库搜索。
        /// </summary>
        public static void SearchCurrentFingerprint(Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => SearchCurrentFingerprintAsync(), completed);

        /// <summary>
        /// 回调式生成特征。
        /// </summary>
        public static void GenerateFeature(byte bufferId, Action<FingerprintResult> completed) { RunAsync(() => GenerateFeatureAsync(bufferId), completed); }

        /// <summary>
        /// 回调式精确对比两个特征缓冲区。
        /// </summary>
        public static void Match(byte firstBuffer, byte secondBuffer, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => MatchAsync(firstBuffer, secondBuffer), completed);

        /// <summary>
        /// 回调式在指定范围内搜索模板。
        /// </summary>
        public static void Search(byte securityLevel, ushort startPage, ushort pageCount, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => SearchAsync(securityLevel, startPage, pageCount), completed);

        /// <summary>
        /// 回调式加载模板到缓冲区。
        /// </summary>
        public static void LoadTemplate(byte bufferId, ushort pageId, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => LoadTemplateAsync(bufferId, pageId), completed);
        // ---- 特征生成与自动识别监控 ----

        /// <summary>
        /// 将当前采集图像生成特征，写入指定缓冲区。
        /// </summary>
        public static Task<FingerprintResult> GenerateFeatureAsync(byte bufferId, CancellationToken cancellationToken = default)
        {
            // Forwards the target buffer id unchanged to the recognition service.
            return GetDevice().Recognition.GenerateFeatureAsync(bufferId, cancellationToken);
        }

        /// <summary>
        /// 启动自动识别监控。
        /// </summary>
        public static FingerprintResult StartAutoIdentify(FingerprintAutoIdentifyOptions options = null)
        {
            // Synchronous and not wrapped: an uninitialized SDK throws here, and a null options
            // value is passed to the monitor unchanged.
            return GetDevice().AutoIdentifyMonitor.Start(options);
        }

        /// <summary>
        /// 请求停止自动识别监控。
        /// </summary>
        public static Task<FingerprintResult> StopAutoIdentifyAsync()
        {
            // Takes no cancellation token; how long stopping takes depends on the monitor.
            return GetDevice().AutoIdentifyMonitor.StopAsync();
        }

        /// <summary>
        /// 回调式停止自动识别监控。
        /// </summary>
        public static void StopAutoIdentify(Action<FingerprintResult> completed)
        {
            // Pairs with StartAutoIdentify, which has no callback form because it returns its
            // result directly.
            RunAsync(() => StopAutoIdentifyAsync(), completed);
        }

        /// <summary>
        /// Order matters: ObjectDisposedException derives from InvalidOperationException, so
        /// checking it second keeps a disposed object from being reported as NotInitialized.
        /// TaskCanceledException derives from OperationCanceledException, so cancelled tasks map to
        /// Cancelled.
        /// </summary>
        static FingerprintError MapExceptionToErrorCode(Exception exception)
        {
            if (exception is OperationCanceledException)
            {
                return FingerprintError.Cancelled;
            }

            if (exception is ObjectDisposedException)
            {
                return FingerprintError.InvalidLifecycleState;
            }

            if (exception is InvalidOperationException)
            {
                return FingerprintError.NotInitialized;
            }

            // Every other exception type, for example an IOException from the transport, is
            // reported as TransportUnavailable.
            return FingerprintError.TransportUnavailable;
        }

        // ---- 安全扩展指令 ----

        /// <summary>
        /// 获取密钥对。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> GetKeyPairAsync(CancellationToken cancellationToken = default) => GetDevice().Security.GetKeyPairAsync(cancellationToken);

        /// <summary>
        /// 锁定密钥对。
        /// </summary>
        public static Task<FingerprintResult> LockKeyPairAsync(CancellationToken cancellationToken = default) => GetDevice().Security.LockKeyPairAsync(cancellationToken);

        /// <summary>
        /// 获取密文数据。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> GetCiphertextAsync(byte[] parameters, CancellationToken cancellationToken = default) => GetDevice().Security.GetCiphertextAsync(parameters, cancellationToken);

        /// <summary>
        /// 存储安全模板。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> SecurityStoreTemplateAsync(byte[] parameters, CancellationToken cancellationToken = default) => GetDevice().Security.StoreTemplateAsync(parameters, cancellationToken);

        /// <summary>
        /// 安全模板搜索。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> SecuritySearchAsync(byte[] parameters, CancellationToken cancellationToken = default) => GetDevice().Security.SearchAsync(parameters, cancellationToken);

        /// <summary>
        /// 回调式获取密钥对。
        /// </summary>
        public static void GetKeyPair(Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => GetKeyPairAsync(), completed);

        /// <summary>
        /// 回调式锁定密钥对。
        /// </summary>
        public static void LockKeyPair(Action<FingerprintResult> completed) => RunAsync(() => LockKeyPairAsync(), completed);

        /// <summary>
        /// 回调式获取密文数据。
        /// </summary>
        public static void GetCiphertext(byte[] parameters, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => GetCiphertextAsync(parameters), completed);

        /// <summary>
        /// 回调式存储安全模板。
        /// </summary>
        public static void SecurityStoreTemplate(byte[] parameters, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => SecurityStoreTemplateAsync(parameters), completed);

        /// <summary>
        /// 回调式模板搜索。
        /// </summary>
        public static void SecuritySearch(byte[] parameters, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => SecuritySearchAsync(parameters), completed);
        // ---- 系统指令 ----

        /// <summary>
        /// 系统握手。
        /// </summary>
        public static Task<FingerprintResult> HandshakeAsync(CancellationToken cancellationToken = default)
        {
            // Forwards to the system service with the caller's token.
            return GetDevice().System.HandshakeAsync(cancellationToken);
        }

        /// <summary>
        /// 验证设备密码。
        /// </summary>
        public static Task<FingerprintResult> VerifyPasswordAsync(uint password = ProtocolConstants.DefaultPassword, CancellationToken cancellationToken = default)
        {
            // The password defaults to 0 and is passed unchanged; this facade does not check it.
            return GetDevice().System.VerifyPasswordAsync(password, cancellationToken);
        }

        /// <summary>
        /// 读取模块系统参数。
        /// </summary>
        public static Task<FingerprintResult<FingerprintModuleParameters>> ReadSystemParametersAsync(CancellationToken cancellationToken = default)
        {
            // Generic result, so its callback form below uses RunAsync with T equal to
            // FingerprintModuleParameters.
            return GetDevice().System.ReadSystemParametersAsync(cancellationToken);
        }

        /// <summary>
        /// 回调式握手。
        /// </summary>
        public static void Handshake(Action<FingerprintResult> completed)
        {
            // Callback form of HandshakeAsync with the default token.
            RunAsync(() => HandshakeAsync(), completed);
        }

        /// <summary>
        /// 回调式读取系统参数。
        /// </summary>
        public static void ReadSystemParameters(Action<FingerprintResult<FingerprintModuleParameters>> completed)
        {
            // Generic RunAsync so a thrown exception becomes a typed FingerprintResult with the
            // parameters type.
            RunAsync(() => ReadSystemParametersAsync(), completed);
        }

        /// <summary>
        /// 读取芯片序列号。
        /// </summary>
        public static Task<FingerprintResult<byte[]>> GetChipSerialNumberAsync(CancellationToken cancellationToken = default) => GetDevice().System.GetChipSerialNumberAsync(cancellationToken);

        /// <summary>
        /// 传感器自检。
        /// </summary>
        public static Task<FingerprintResult> CheckSensorAsync(CancellationToken cancellationToken = default) => GetDevice().System.CheckSensorAsync(cancellationToken);

        /// <summary>
        /// 设置模块密码。
        /// </summary>
        public static Task<FingerprintResult> SetPasswordAsync(uint password, CancellationToken cancellationToken = default) => GetDevice().System.SetPasswordAsync(password, cancellationToken);

        /// <summary>
        /// 设置模块设备地址。
        /// </summary>
        public static Task<FingerprintResult> SetDeviceAddressAsync(uint address, CancellationToken cancellationToken = default) => GetDevice().System.SetDeviceAddressAsync(address, cancellationToken);

        /// <summary>
        /// 获取随机码。
        /// </summary>
        public static Task<FingerprintResult<byte[]>> GetRandomCodeAsync(CancellationToken cancellationToken = default) => GetDevice().System.GetRandomCodeAsync(cancellationToken);

        /// <summary>
        /// 进入休眠模式。
        /// </summary>
        public static Task<FingerprintResult> SleepAsync(CancellationToken cancellationToken = default) => GetDevice().System.SleepAsync(cancellationToken);

        /// <summary>
        /// 读取信息页。
        /// </summary>
        public static Task<FingerprintResult<byte[]>> ReadInformationPageAsync(byte page, CancellationToken cancellationToken = default) => GetDevice().System.ReadInformationPageAsync(page, cancellationToken);

        /// <summary>
        /// 复位传感器参数。
        /// </summary>
        public static Task<FingerprintResult> ResetSettingsAsync(CancellationToken cancellationToken = default) => GetDevice().System.ResetSettingsAsync(cancellationToken);

        /// <summary>
        /// 控制背光灯。
        /// </summary>
        public static Task<FingerprintResult> ControlLedAsync(byte mode, byte startColor, byte endColor, byte cycles, CancellationToken cancellationToken = default) => GetDevice().System.ControlLedAsync(mode, startColor, endColor, cycles, cancellationToken);
        /// <summary>
        /// 回调式验证设备密码。
        /// </summary>
        public static void VerifyPassword(uint password, Action<FingerprintResult> completed)
        {
            // Unlike VerifyPasswordAsync, the callback form has no default and always needs an
            // explicit password.
            RunAsync(() => VerifyPasswordAsync(password), completed);
        }

        /// <summary>
        /// 回调式传感器自检。
        /// </summary>
        public static void CheckSensor(Action<FingerprintResult> completed)
        {
            // Callback form of CheckSensorAsync.
            RunAsync(() => CheckSensorAsync(), completed);
        }

        /// <summary>
        /// 回调式读取芯片序列号。
        /// </summary>
        public static void GetChipSerialNumber(Action<FingerprintResult<byte[]>> completed)
        {
            // Serial number bytes arrive as FingerprintResult of a byte array through the generic
            // RunAsync.
            RunAsync(() => GetChipSerialNumberAsync(), completed);
        }

        /// <summary>
        /// 回调式控制背光灯。
        /// </summary>
        public static void ControlLed(byte mode, byte startColor, byte endColor, byte cycles, Action<FingerprintResult> completed)
        {
            // The four LED bytes are passed through unchanged; their meaning is defined by the
            // system service.
            RunAsync(() => ControlLedAsync(mode, startColor, endColor, cycles), completed);
        }

        /// <summary>
        /// 回调式设置模块密码。
        /// </summary>
        public static void SetPassword(uint password, Action<FingerprintResult> completed)
        {
            // Callback form of SetPasswordAsync.
            RunAsync(() => SetPasswordAsync(password), completed);
        }

        /// <summary>
        /// 回调式设置设备地址。
        /// </summary>
        public static void SetDeviceAddress(uint address, Action<FingerprintResult> completed)
        {
            // Callback form of SetDeviceAddressAsync.
            RunAsync(() => SetDeviceAddressAsync(address), completed);
        }

        /// <summary>
        /// 回调式获取随机码。
        /// </summary>
        public static void GetRandomCode(Action<FingerprintResult<byte[]>> completed)
        {
            // Callback form of GetRandomCodeAsync, typed as a byte array result.
            RunAsync(() => GetRandomCodeAsync(), completed);
        }

        /// <summary>
        /// 回调式进入休眠模式。
        /// </summary>
        public static void Sleep(Action<FingerprintResult> completed)
        {
            // Callback form of SleepAsync.
            RunAsync(() => SleepAsync(), completed);
        }

        /// <summary>
        /// 回调式读取信息页。
        /// </summary>
        public static void ReadInformationPage(byte page, Action<FingerprintResult<byte[]>> completed)
        {
            // The page number is captured and sent when RunAsync invokes the lambda.
            RunAsync(() => ReadInformationPageAsync(page), completed);
        }

        /// <summary>
        /// 回调式复位传感器参数。
        /// </summary>
        public static void ResetSettings(Action<FingerprintResult> completed)
        {
            // Callback form of ResetSettingsAsync.
            RunAsync(() => ResetSettingsAsync(), completed);
        }
        // ---- 数据传输 ----

        /// <summary>
        /// 上传指定缓冲区的特征数据。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> UploadTemplateAsync(byte bufferId, CancellationToken cancellationToken = default) => GetDevice().Transfer.UploadTemplateAsync(bufferId, cancellationToken);

        /// <summary>
        /// 上传图像。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> UploadImageAsync(CancellationToken cancellationToken = default) => GetDevice().Transfer.UploadImageAsync(cancellationToken);

        /// <summary>
        /// 下发图像数据。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> DownloadImageAsync(byte[] imageData, CancellationToken cancellationToken = default) => GetDevice().Transfer.DownloadImageAsync(imageData, cancellationToken);

        /// <summary>
        /// 下发模板数据到指定缓冲区。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> DownloadTemplateAsync(byte bufferId, byte[] templateData, CancellationToken cancellationToken = default) => GetDevice().Enrollment.DownloadTemplateAsync(bufferId, templateData, cancellationToken);
        /// <summary>
        /// 回调式上传模板。
        /// </summary>
        public static void UploadTemplate(byte bufferId, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => UploadTemplateAsync(bufferId), completed);

        /// <summary>
        /// 回调式上传图像。
        /// </summary>
        public static void UploadImage(Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => UploadImageAsync(), completed);

        /// <summary>
        /// 回调式下发图像。
        /// </summary>
        public static void DownloadImage(byte[] imageData, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => DownloadImageAsync(imageData), completed);

        /// <summary>
        /// 回调式下发模板。
        /// </summary>
        public static void DownloadTemplate(byte bufferId, byte[] templateData, Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => DownloadTemplateAsync(bufferId, templateData), completed);
        // ---- 用户管理 ----

        /// <summary>
        /// 删除模板：从指定页起删除 N 个模板。
        /// </summary>
        public static Task<FingerprintResult> DeleteTemplateAsync(ushort pageId, ushort count = 1, CancellationToken cancellationToken = default)
        {
            // Deletes count templates starting at pageId; with the default count of 1 only pageId
            // itself is removed.
            return GetDevice().UserManagement.DeleteTemplateAsync(pageId, count, cancellationToken);
        }

        /// <summary>
        /// 清空指纹库。
        /// </summary>
        public static Task<FingerprintResult> ClearDatabaseAsync(CancellationToken cancellationToken = default)
        {
            // Forwards to the user-management service with no confirmation step, so every stored
            // template is targeted by a single call.
            return GetDevice().UserManagement.ClearDatabaseAsync(cancellationToken);
        }

        /// <summary>
        /// 获取有效模板数量。
        /// </summary>
        public static Task<FingerprintResult<ushort>> GetValidTemplateCountAsync(CancellationToken cancellationToken = default)
        {
            // The count is delivered as FingerprintResult of ushort.
            return GetDevice().UserManagement.GetValidTemplateCountAsync(cancellationToken);
        }

        /// <summary>
        /// 读取索引表。
        /// </summary>
        public static Task<FingerprintResult<FingerprintPacket>> ReadIndexTableAsync(CancellationToken cancellationToken = default) => GetDevice().UserManagement.ReadIndexTableAsync(cancellationToken);

        /// <summary>
        /// 回调式删除模板。
        /// </summary>
        public static void DeleteTemplate(ushort pageId, Action<FingerprintResult> completed)
        {
            // Relies on DeleteTemplateAsync's default count of 1.
            RunAsync(() => DeleteTemplateAsync(pageId), completed);
        }

        /// <summary>
        /// 回调式删除模板（指定数量）。
        /// </summary>
        public static void DeleteTemplate(ushort pageId, ushort count, Action<FingerprintResult> completed)
        {
            // Explicit count; for example pageId 10 with count 3 asks for pages 10, 11 and 12 to
            // be removed.
            RunAsync(() => DeleteTemplateAsync(pageId, count), completed);
        }

        /// <summary>
        /// 回调式清空指纹库。
        /// </summary>
        public static void ClearDatabase(Action<FingerprintResult> completed)
        {
            // Callback form of ClearDatabaseAsync.
            RunAsync(() => ClearDatabaseAsync(), completed);
        }

        /// <summary>
        /// 回调式获取有效模板数量。
        /// </summary>
        public static void GetValidTemplateCount(Action<FingerprintResult<ushort>> completed)
        {
            // Typed callback through the generic RunAsync with T equal to ushort.
            RunAsync(() => GetValidTemplateCountAsync(), completed);
        }

        /// <summary>
        /// 回调式读取索引表。
        /// </summary>
        public static void ReadIndexTable(Action<FingerprintResult<FingerprintPacket>> completed) => RunAsync(() => ReadIndexTableAsync(), completed);

        /// <summary>
        /// async void makes this fire-and-forget, so the caller learns the outcome only through the
        /// callback. With a null callback the operation is never started, so no command is sent to
        /// the device.
        /// </summary>
        internal static async void RunAsync<T>(Func<Task<FingerprintResult<T>>> operation, Action<FingerprintResult<T>> completed)
        {
            if (completed == null)
            {
                return;
            }

            FingerprintResult<T> result;
            try
            {
                // operation() is called inside the try, so a synchronous throw from GetDevice is
                // caught as well as a faulted task; the await resumes on a pool thread because of
                // ConfigureAwait(false).
                result = await operation().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // The exception's message and the exception itself are kept in the failed result,
                // with its code chosen by MapExceptionToErrorCode.
                result = FingerprintResult<T>.Fail(MapExceptionToErrorCode(exception), exception.Message, exception);
            }

            // If the await completed synchronously on the owner thread, the callback runs before
            // RunAsync returns; otherwise it waits in the queue for DrainPendingActions.
            RunOnOwnerThread(() => completed(result));
        }

        /// <summary>
        /// Non-generic overload of RunAsync for operations that return a plain FingerprintResult, with
        /// the same null-callback, exception-mapping and owner-thread routing.
        /// </summary>
        internal static async void RunAsync(Func<Task<FingerprintResult>> operation, Action<FingerprintResult> completed)
        {
            if (completed == null)
            {
                return;
            }

            FingerprintResult result;
            try
            {
                // Same as the generic overload: calling operation() inside the try turns a missing device into
                // a NotInitialized failure instead of an escaping exception.
                result = await operation().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                result = FingerprintResult.Fail(MapExceptionToErrorCode(exception), exception.Message, exception);
            }

            // The result is captured in the closure, so a queued callback still sees the value
            // that was set when the operation finished.
            RunOnOwnerThread(() => completed(result));
        }
    }
}
