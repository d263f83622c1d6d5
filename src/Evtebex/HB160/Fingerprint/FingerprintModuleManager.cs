/*
 * Owns the single scene-wide fingerprint component: it finds or creates the instance, wires a
 * serial transport to a FingerprintDevice, and serializes open and close through one semaphore.
 * Transport events are logged and posted to the owner thread, where they run only if the manager
 * is not shut down and a generation counter has not changed since posting. Bumping that counter on
 * transport swaps, opens, closes and shutdown drops stale callbacks. A close the caller requests
 * holds back the closed event until the device close finishes, so listeners hear it once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Serial;
using UnityEngine;
using UnityEngine.Serialization;

namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintModuleManager : MonoBehaviour
    {
        /// <summary>
        /// Default serial settings are 57600 baud, two stop bits, one-second read and write
        /// timeouts, no DTR or RTS, and no auto-reconnect; OpenAsync passes this object to the
        /// device on every open.
        /// </summary>
        [SerializeField]
        private SerialDeviceOptions m_serialOptions = new SerialDeviceOptions
        {
            BaudRate = 57600,
            StopBits = System.IO.Ports.StopBits.Two,
            ReadTimeout = 1000,
            WriteTimeout = 1000,
            ReceiveBufferSize = 4096,
            DtrEnable = false,
            RtsEnable = false,
            AutoReconnect = false
        };

        [SerializeField]
        private bool m_debugLogEnabled = true;

        [SerializeField]
        private bool m_rawLogEnabled = false;

        [SerializeField]
        [FormerlySerializedAs("openOnStart")]
        private bool m_openOnStart = false;

        /// <summary>
        /// Allows only one OpenAsync or CloseAsync at a time; both release it in finally, even when
        /// the device call throws.
        /// </summary>
        private readonly SemaphoreSlim m_lifecycleGate = new SemaphoreSlim(1, 1);
        private readonly ActionListenerList m_openedListeners = new ActionListenerList();
        private readonly ActionListenerList m_closedListeners = new ActionListenerList();
        private readonly ValueListenerList<Exception> m_errorListeners = new ValueListenerList<Exception>();
        private readonly ValueListenerList<byte[]> m_deviceDataListeners = new ValueListenerList<byte[]>();
        private IFingerprintTransport m_transport;
        private FingerprintDevice m_device;
        private static FingerprintModuleManager s_instance;
        private static bool s_applicationQuitting;
        private bool m_shutdown;
        /// <summary>
        /// Incremented on every lifecycle change; PostToUnityMainThread captures it and skips the
        /// callback if it changed before the callback runs.
        /// </summary>
        private int m_eventGeneration;
        private volatile bool m_closeRequested;
        private volatile bool m_closeEventPending;

        public static FingerprintModuleManager Instance => GetOrCreateInstance();
        public SerialDeviceOptions SerialOptions => m_serialOptions;
        internal IFingerprintTransport Transport => m_transport;
        public FingerprintDevice Device => m_device;
        public bool IsOpen => m_transport != null && m_transport.IsOpen;
        public string LastError { get; private set; }

        public IFingerprintListener OnOpened => m_openedListeners;
        public IFingerprintListener OnClosed => m_closedListeners;
        public IFingerprintListener<Exception> OnError => m_errorListeners;
        /// <summary>
        /// Forwards to the device's monitor, so reading it while m_device is null, before Awake or
        /// after Shutdown, throws NullReferenceException.
        /// </summary>
        public IFingerprintListener<FingerprintResult<FingerprintIdentifyInfo>> OnAutoIdentifyResult => m_device.AutoIdentifyMonitor.OnAutoIdentifyResult;
        public IFingerprintListener<byte[]> OnDataReceived => m_deviceDataListeners;

        /// <summary>
        /// Swaps the transport only while closed. It unhooks and disposes the old device and bumps
        /// the generation so queued callbacks are dropped. It then hooks up the new transport and
        /// builds a device with address uint.MaxValue whose auto-identify results pass through the
        /// same owner-thread gate. Passing the current transport does nothing; passing null leaves
        /// no device.
        /// </summary>
        internal void SetTransport(IFingerprintTransport transport)
        {
            if (m_shutdown) throw new ObjectDisposedException(nameof(FingerprintModuleManager));
            if (IsOpen)
            {
                throw new InvalidOperationException("Transport 打开时不能替换，请先关闭设备。");
            }

            if (ReferenceEquals(m_transport, transport)) return;

            if (m_device != null)
            {
                if (m_transport != null) DetachTransport(m_transport);
                m_device.Dispose();
                m_device = null;
            }

            Interlocked.Increment(ref m_eventGeneration);
            m_transport = transport;
            if (m_transport != null)
            {
                AttachTransport(m_transport);
                m_device = new FingerprintDevice(m_transport, uint.MaxValue);
                m_device.AutoIdentifyMonitor.Dispatcher = PostToUnityMainThread;
            }
        }

        public async Task<FingerprintResult> OpenAsync(CancellationToken cancellationToken = default)
        {
            await m_lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // After Shutdown, opens fail with InvalidLifecycleState instead of creating a new
                // transport.
                if (m_shutdown) return FingerprintResult.Fail(FingerprintError.InvalidLifecycleState, "Manager 已关闭。");
                if (m_transport == null)
                {
                    SetTransport(new SerialFingerprintTransport());
                }
                if (m_device == null || m_transport == null) return FingerprintResult.Fail(FingerprintError.NotInitialized, "FingerprintDevice 尚未初始化。");
                // When the device is not already open, bumping the generation drops any events
                // still queued from an earlier session.
                if (!IsOpen) Interlocked.Increment(ref m_eventGeneration);

                var result = await m_device.OpenAsync(m_serialOptions, cancellationToken).ConfigureAwait(false);
                if (!result.Success) LastError = result.Message;
                return result;
            }
            finally
            {
                m_lifecycleGate.Release();
            }
        }

        public async Task<FingerprintResult> CloseAsync(CancellationToken cancellationToken = default)
        {
            await m_lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await CloseCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                m_lifecycleGate.Release();
            }
        }

        /// <summary>
        /// Lazy singleton lookup: returns the cached instance, returns null once the application is
        /// quitting, then looks for any existing component including inactive ones, and creates a
        /// new GameObject only when none is found.
        /// </summary>
        private static FingerprintModuleManager GetOrCreateInstance()
        {
            if (s_instance != null) return s_instance;
            if (s_applicationQuitting) return null;

            s_instance = FindObjectOfType<FingerprintModuleManager>(true);
            if (s_instance != null) return s_instance;

            var owner = new GameObject(nameof(FingerprintModuleManager));
            s_instance = owner.AddComponent<FingerprintModuleManager>();
            return s_instance;
        }

        private void Awake()
        {
            // A duplicate manager disables itself and records the reason in LastError, leaving the
            // first instance as the singleton.
            if (s_instance == null || s_instance == this)
            {
                s_instance = this;
            }
            else
            {
                enabled = false;
                LastError = "Scene already contains a FingerprintModuleManager instance.";
                return;
            }

            // Logging settings come first, then a serial transport and device, then registration
            // with FingerprintApi, so the API only sees a manager that already has a device.
            ApplyDebugLogSettings();
            SetTransport(new SerialFingerprintTransport());
            FingerprintApi.AttachManager(this);
        }

        private void Start()
        {
            if (m_openOnStart)
            {
                OpenAndHandleErrorsAsync();
            }
        }

        /// <summary>
        /// Unity's frame method: delivers the queued callbacks and log entries on the thread that
        /// attached the manager.
        /// </summary>
        private void Update()
        {
            FingerprintApi.DrainPendingActions();
            FingerprintApi.Logger.Flush();
        }

        private void OnDestroy()
        {
            FingerprintApi.DrainPendingActions();
            FingerprintApi.Logger.Flush();
        }

        private void OnDisable()
        {
            // Disabling is final: Shutdown cannot be undone, so re-enabling the component does not
            // reopen the device, and later opens fail.
            Shutdown();
        }

        public void Shutdown()
        {
            // Safe to call more than once; unlike CloseAsync, it does not take the lifecycle gate
            // and disposes the device directly without closing it first.
            if (m_shutdown) return;
            m_shutdown = true;
            Interlocked.Increment(ref m_eventGeneration);
            if (m_device != null)
            {
                if (m_transport != null) DetachTransport(m_transport);
                m_device.Dispose();
                m_device = null;
            }
            m_transport = null;

            // Clears the singleton only if this object holds it, so a disabled duplicate cannot
            // clear the live one.
            if (s_instance == this)
            {
                s_instance = null;
            }

            FingerprintApi.DetachManager(this);
        }

        private void OnApplicationQuit()
        {
            // Set before Shutdown so that Instance returns null instead of creating a new manager
            // during teardown.
            s_applicationQuitting = true;
            Shutdown();
        }

        private void ApplyDebugLogSettings()
        {
            FingerprintApi.Logger.Enabled = m_debugLogEnabled;
            FingerprintApi.Logger.RawPacketEnabled = m_rawLogEnabled;
        }

        private void AttachTransport(IFingerprintTransport transport)
        {
            transport.Opened += HandleTransportOpened;
            transport.Closed += HandleTransportClosed;
            transport.ErrorOccurred += HandleTransportError;
            transport.DataReceived += HandleDeviceData;
        }

        private void DetachTransport(IFingerprintTransport transport)
        {
            transport.Opened -= HandleTransportOpened;
            transport.Closed -= HandleTransportClosed;
            transport.ErrorOccurred -= HandleTransportError;
            transport.DataReceived -= HandleDeviceData;
        }

        private void HandleTransportOpened()
        {
            FingerprintApi.Logger.Write(FingerprintLogLevel.Info, "Transport", "Transport 已打开。");
            // Listeners always run through the owner-thread gate, whatever thread raised the
            // transport event.
            PostToUnityMainThread(m_openedListeners.RaiseAll);
        }

        private void HandleTransportClosed()
        {
            // During a requested close the event is only noted; CloseCoreAsync raises it once
            // after the device close completes.
            if (m_closeRequested)
            {
                m_closeEventPending = true;
                return;
            }

            // Bumping the generation first means this closed event is posted with the new value
            // and still runs, while older queued events are dropped.
            Interlocked.Increment(ref m_eventGeneration);
            FingerprintApi.Logger.Write(FingerprintLogLevel.Info, "Transport", "Transport 已关闭。");
            PostToUnityMainThread(m_closedListeners.RaiseAll);
        }

        private void HandleTransportError(Exception exception)
        {
            LastError = exception.Message;
            FingerprintApi.Logger.Write(FingerprintLogLevel.Error, "Transport", "Transport 发生错误。", exception);
            PostToUnityMainThread(() => m_errorListeners.RaiseAll(exception));
        }

        private void HandleDeviceData(byte[] data)
        {
            // The buffer is copied before queuing, so listeners keep the bytes as they were when
            // received; null passes through as null.
            var copy = data == null ? null : (byte[])data.Clone();
            PostToUnityMainThread(() => m_deviceDataListeners.RaiseAll(copy));
        }

        private void PostToUnityMainThread(Action callback)
        {
            // The generation is captured at posting time; for example, an event posted at 4 is
            // skipped if a close has since moved the counter to 5.
            var generation = Volatile.Read(ref m_eventGeneration);
            FingerprintApi.RunOnOwnerThread(() =>
            {
                if (!m_shutdown && generation == Volatile.Read(ref m_eventGeneration)) callback();
            });
        }

        private async Task<FingerprintResult> CloseCoreAsync(CancellationToken cancellationToken)
        {
            if (m_device == null) return FingerprintResult.Fail(FingerprintError.NotInitialized, "FingerprintDevice 尚未初始化。");

            // Bumped before closing to drop queued events from the open session, and bumped again
            // in finally so events raised during the close are dropped too.
            Interlocked.Increment(ref m_eventGeneration);
            // The pending flag is reset before the request flag is raised, so a stale pending
            // close cannot cause a second closed event.
            m_closeEventPending = false;
            m_closeRequested = true;
            try
            {
                var result = await m_device.CloseAsync(cancellationToken).ConfigureAwait(false);
                if (!result.Success) LastError = result.Message;
                return result;
            }
            finally
            {
                Interlocked.Increment(ref m_eventGeneration);
                m_closeRequested = false;
                // Posted after the final bump, so it passes the generation check and is posted
                // once for this close if the transport reported one.
                if (m_closeEventPending) PostToUnityMainThread(m_closedListeners.RaiseAll);
            }
        }

        /// <summary>
        /// Catches everything, because an exception escaping an async void method would not reach
        /// any caller; ConfigureAwait(true) resumes on the calling context for logging.
        /// </summary>
        private async void OpenAndHandleErrorsAsync()
        {
            try
            {
                var result = await OpenAsync().ConfigureAwait(true);
                if (!result.Success) FingerprintApi.Logger.Write(FingerprintLogLevel.Error, "Lifecycle", result.Message, result.Exception);
            }
            catch (Exception exception)
            {
                LastError = exception.Message;
                FingerprintApi.Logger.Write(FingerprintLogLevel.Error, "Lifecycle", "自动打开失败。", exception);
            }
        }
    }
}
