/*
 * Wraps one SerialDevice at a time as the sensor's transport and republishes its callbacks through
 * a shared event dispatcher. OpenAsync, CloseAsync and Dispose are serialized by one semaphore.
 * OpenAsync builds a device, hooks its connected, data, error and disconnected callbacks, starts
 * it, and waits on a completion source that the connected or error callback settles. Each callback
 * first checks that its device is still the current one, so callbacks from a replaced device are
 * dropped. Closed is raised only after Opened has been raised for that device.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Serial;

namespace Evtebex.HB160.Fingerprint
{
    internal sealed class FingerprintSerialTransport: IFingerprintTransport
    {
        /// <summary>
        /// The internal constructor takes this factory so that device creation can be swapped out;
        /// the public constructor simply calls new SerialDevice.
        /// </summary>
        private readonly Func<SerialDeviceOptions, SerialDevice> createSerial;
        /// <summary>
        /// Held by OpenAsync, CloseAsync and Dispose so that only one of them replaces, stops or
        /// disposes the device at a time; WriteAsync never takes it.
        /// </summary>
        private readonly SemaphoreSlim lifecycle = new SemaphoreSlim( 1, 1 );
        private readonly FingerprintTransportEventDispatcher events = new FingerprintTransportEventDispatcher();
        private SerialDevice? serial;
        private SerialDeviceOptions? openOptions;
        /// <summary>
        /// Volatile because the device callbacks and WriteAsync read it without taking the
        /// semaphore.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Set only when Opened is raised, and cleared on close, on a failed open and on dispose;
        /// the disconnected callback raises Closed only while it is set, so a failed open never
        /// yields a stray Closed.
        /// </summary>
        private volatile bool connectedNotificationRaised;
        /// <summary>
        /// Non-null only while OpenAsync is waiting for the connection, which lets Dispose cancel
        /// that wait from outside the semaphore.
        /// </summary>
        private TaskCompletionSource<bool>? opening;

        public FingerprintSerialTransport()
            : this( options => new SerialDevice( options ) )
        {
        }

        internal FingerprintSerialTransport(Func<SerialDeviceOptions, SerialDevice> createSerial)
        {
            this.createSerial = createSerial ?? throw new ArgumentNullException( nameof(createSerial) );
        }

        /// <summary>
        /// True only when the transport is not disposed, a device exists, and that device reports
        /// itself connected.
        /// </summary>
        public bool IsOpen => !disposed && serial != null && serial.IsConnected;

        public event Action<byte[]>? DataReceived
        {
            add { events.AddDataReceived( value ); }
            remove { events.RemoveDataReceived( value ); }
        }

        public event Action<Exception>? ErrorOccurred
        {
            add { events.AddErrorOccurred( value ); }
            remove { events.RemoveErrorOccurred( value ); }
        }

        public event Action? Opened
        {
            add { events.AddOpened( value ); }
            remove { events.RemoveOpened( value ); }
        }

        public event Action? Closed
        {
            add { events.AddClosed( value ); }
            remove { events.RemoveClosed( value ); }
        }

        /// <summary>
        /// Repeated calls with equal options while already open return without doing anything, and
        /// Opened is not raised again. A call with different options throws instead of reopening.
        /// </summary>
        public async Task OpenAsync(SerialDeviceOptions options, CancellationToken cancellationToken)
        {
            if (options == null)
            {
                throw new ArgumentNullException( nameof(options) );
            }

            // Every later step uses this snapshot, including the value stored in openOptions that
            // Matches compares against.
            options = options.CopyValidated();
            await lifecycle.WaitAsync( cancellationToken ).ConfigureAwait( continueOnCapturedContext: false );
            try
            {
                if (disposed)
                {
                    throw new ObjectDisposedException( nameof(FingerprintSerialTransport) );
                }

                if (IsOpen)
                {
                    if (!Matches( options ))
                    {
                        throw new InvalidOperationException( "串口已使用不同配置打开。" );
                    }
                    return;
                }

                // A device left from an earlier close or a failed open is disposed on a pool
                // thread before its replacement is created, so two devices are never live at once.
                SerialDevice? previous = serial;
                serial = null;
                if (previous != null)
                {
                    await Task.Run( previous.Dispose ).ConfigureAwait( continueOnCapturedContext: false );
                }

                SerialDevice current = createSerial( options );
                serial = current;
                openOptions = options;
                // RunContinuationsAsynchronously keeps the rest of OpenAsync from running inline
                // inside the device's connected callback.
                var completion = new TaskCompletionSource<bool>( TaskCreationOptions.RunContinuationsAsynchronously );
                opening = completion;
                // A Dispose that came before opening was stored could not cancel it.
                if (disposed)
                {
                    completion.TrySetCanceled();
                }
                current.OnConnected.AddListener( _ =>
                {
                    // A cancelled or superseded open, or a disposed transport, must not raise
                    // Opened or mark the flag; a reconnect after a finished open still does.
                    if (disposed || (cancellationToken.IsCancellationRequested && !completion.Task.IsCompletedSuccessfully) || serial != current)
                    {
                        return;
                    }

                    connectedNotificationRaised = true;
                    events.RaiseOpened();
                    completion.TrySetResult( true );
                } );
                current.OnDataReceived.AddListener( args =>
                {
                    if (IsOpen && serial == current)
                    {
                        events.RaiseDataReceived( args.Data );
                    }
                } );
                current.OnError.AddListener( args =>
                {
                    // TrySetException only fails a still-pending open; once the open has
                    // succeeded, later errors only reach ErrorOccurred.
                    completion.TrySetException( args.Exception );
                    if (!disposed && serial == current)
                    {
                        events.RaiseError( args.Exception );
                    }
                } );
                current.OnDisconnected.AddListener( _ =>
                {
                    // A disconnect from a device that has since been replaced must not raise
                    // Closed or clear the flag for the current device.
                    if (serial != current)
                    {
                        return;
                    }

                    bool wasConnected = connectedNotificationRaised;
                    connectedNotificationRaised = false;
                    if (wasConnected && !disposed)
                    {
                        events.RaiseClosed();
                    }
                } );
                using (CancellationTokenRegistration registration = cancellationToken.Register(
                           () => completion.TrySetCanceled() ))
                {
                    current.Start();
                    try
                    {
                        await completion.Task.ConfigureAwait( continueOnCapturedContext: false );
                        // A cancellation that arrives after the connection result still fails the
                        // open, and the device is then disposed below.
                        cancellationToken.ThrowIfCancellationRequested();
                        // The device may have disconnected, or the transport may have been
                        // disposed, between the connected signal and this check.
                        if (disposed || !current.IsConnected)
                        {
                            throw new InvalidOperationException( "串口在打开期间已关闭。" );
                        }
                    }
                    catch
                    {
                        // On any failure, including cancellation by Dispose, the device is
                        // disposed here, but the serial field keeps pointing at it; the next
                        // OpenAsync finds it as the previous device.
                        await Task.Run( current.Dispose ).ConfigureAwait( continueOnCapturedContext: false );
                        connectedNotificationRaised = false;
                        throw;
                    }
                }
            }
            finally
            {
                // Cleared before the semaphore is released, so Dispose cannot cancel a completion
                // source that belongs to a finished open.
                opening = null;
                lifecycle.Release();
            }
        }

        /// <summary>
        /// Stops the device but keeps it in serial; the next OpenAsync disposes it and creates a
        /// new one. Closed is raised by the disconnected callback, not here.
        /// </summary>
        public async Task CloseAsync(CancellationToken cancellationToken)
        {
            await lifecycle.WaitAsync( cancellationToken ).ConfigureAwait( continueOnCapturedContext: false );
            try
            {
                SerialDevice? current = serial;
                if (current != null)
                {
                    await Task.Run( current.Stop ).ConfigureAwait( continueOnCapturedContext: false );
                }
                // Cleared after Stop returns, so a disconnect that arrives later raises no Closed.
                connectedNotificationRaised = false;
            }
            finally
            {
                lifecycle.Release();
            }
        }

        public Task WriteAsync(byte[] data, CancellationToken cancellationToken)
        {
            return WriteAsync(data, cancellationToken, onWriteStarted: null);
        }

        /// <summary>
        /// Reads serial once into a local copy, so the device that passed the open check is the one
        /// written to, even if an open or close runs at the same time.
        /// </summary>
        public async Task WriteAsync(byte[] data, CancellationToken cancellationToken, Action? onWriteStarted)
        {
            if (disposed)
            {
                throw new ObjectDisposedException( nameof(FingerprintSerialTransport) );
            }

            SerialDevice? current = serial;
            if (!IsOpen || current == null)
            {
                throw new InvalidOperationException( "串口当前未打开。" );
            }

            await current.EnqueueSend( data, cancellationToken, onWriteStarted )
                .ConfigureAwait( continueOnCapturedContext: false );
            // A cancellation observed after EnqueueSend returns still surfaces as an exception, even
            // though the data may already have been written.
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Sets disposed first so that every callback stops forwarding events, then cancels any
        /// pending open so that OpenAsync fails and releases the semaphore.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            connectedNotificationRaised = false;
            opening?.TrySetCanceled();
            SerialDevice? current = serial;
            // When called on the device's worker thread, for example from inside a callback, it
            // disposes without waiting on the semaphore, so it does not block on an OpenAsync or
            // CloseAsync that holds it.
            if (current != null && current.IsWorkerThread)
            {
                current.Dispose();
                events.ClearHandlers();
                return;
            }

            // Blocks the caller until any running open or close has finished; the pending open was
            // already cancelled above, so that wait ends.
            lifecycle.Wait();
            try
            {
                serial?.Dispose();
                events.ClearHandlers();
            }
            finally
            {
                lifecycle.Release();
            }
        }

        /// <summary>
        /// Port names compare case-insensitively, so "com3" matches "COM3". Every other setting
        /// must be exactly equal, so a different ReadTimeout alone makes OpenAsync throw.
        /// </summary>
        private bool Matches(SerialDeviceOptions other)
        {
            return openOptions != null &&
                   string.Equals( openOptions.PortName, other.PortName, StringComparison.OrdinalIgnoreCase ) &&
                   openOptions.BaudRate == other.BaudRate &&
                   openOptions.DataBits == other.DataBits &&
                   openOptions.StopBits == other.StopBits &&
                   openOptions.ReadTimeout == other.ReadTimeout &&
                   openOptions.WriteTimeout == other.WriteTimeout &&
                   openOptions.ReceiveBufferSize == other.ReceiveBufferSize &&
                   openOptions.DtrEnable == other.DtrEnable &&
                   openOptions.RtsEnable == other.RtsEnable &&
                   openOptions.Parity == other.Parity &&
                   openOptions.Handshake == other.Handshake &&
                   openOptions.ReadPollInterval == other.ReadPollInterval &&
                   openOptions.AutoReconnect == other.AutoReconnect &&
                   openOptions.ReconnectInterval == other.ReconnectInterval &&
                   openOptions.MaxPendingSendCount == other.MaxPendingSendCount;
        }
    }
}
