/*
 * Assembles the module client from one command channel built over a transport. Every typed service
 * shares that channel, and an auto-identify monitor drives the recognition service. OpenAsync and
 * CloseAsync turn transport exceptions into FingerprintResult values instead of throwing. Both
 * shutdown paths stop the monitor before cancelling commands, so the monitor loop has finished
 * before pending commands are cancelled. After Dispose, every async method throws
 * ObjectDisposedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Serial;

namespace Evtebex.HB160.Fingerprint
{
    /// <summary>
    /// 指纹模块的根对象。它拥有 Transport、类型化服务和持续识别监控。
    /// </summary>
    public sealed class FingerprintDevice : IDisposable
    {
        private readonly IFingerprintTransport transport;
        /// <summary>
        /// PendingCommandCount reports this channel's pending count, and DeviceAddress is read back
        /// from it.
        /// </summary>
        private readonly FingerprintModule commandChannel;
        private readonly FingerprintSystemService system;
        private readonly FingerprintRecognitionService recognition;
        private readonly FingerprintEnrollmentService enrollment;
        private readonly FingerprintUserManagementService userManagement;
        private readonly FingerprintTransferService transfer;
        private readonly FingerprintMemoryService memory;
        private readonly FingerprintSecurityService security;
        private readonly FingerprintSessionService sessionService;
        private readonly FingerprintAutoIdentifyMonitor autoIdentifyMonitor;
        private bool disposed;

        /// <summary>
        /// The public constructor always creates a new SerialFingerprintTransport. 0xFFFFFFFF is
        /// passed through unchanged as the device address.
        /// </summary>
        public FingerprintDevice(uint deviceAddress = ProtocolConstants.DefaultDeviceAddress)
            : this(new SerialFingerprintTransport(), deviceAddress)
        {
        }

        /// <summary>
        /// A null transport throws before any service is built. Every service receives the same
        /// command channel, and the monitor sends its commands only through the recognition
        /// service.
        /// </summary>
        internal FingerprintDevice(IFingerprintTransport transport, uint deviceAddress = ProtocolConstants.DefaultDeviceAddress)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            commandChannel = new FingerprintModule(transport, deviceAddress);
            system = new FingerprintSystemService(commandChannel);
            recognition = new FingerprintRecognitionService(commandChannel);
            enrollment = new FingerprintEnrollmentService(commandChannel);
            userManagement = new FingerprintUserManagementService(commandChannel);
            transfer = new FingerprintTransferService(commandChannel);
            memory = new FingerprintMemoryService(commandChannel);
            security = new FingerprintSecurityService(commandChannel);
            sessionService = new FingerprintSessionService(commandChannel);
            autoIdentifyMonitor = new FingerprintAutoIdentifyMonitor(recognition);
        }

        public uint DeviceAddress => commandChannel.DeviceAddress;
        internal IFingerprintTransport Transport => transport;

        public FingerprintSystemService System => system;
        public FingerprintRecognitionService Recognition => recognition;
        public FingerprintEnrollmentService Enrollment => enrollment;
        public FingerprintUserManagementService UserManagement => userManagement;
        public FingerprintTransferService Transfer => transfer;
        public FingerprintMemoryService Memory => memory;
        public FingerprintSecurityService Security => security;
        internal FingerprintSessionService SessionService => sessionService;
        public FingerprintAutoIdentifyMonitor AutoIdentifyMonitor => autoIdentifyMonitor;
        public bool IsOpen => transport.IsOpen;
        public int PendingCommandCount => commandChannel.PendingCommandCount;

        /// <summary>停止监控并中止所有尚未发送或等待响应的命令。</summary>
        public async Task<FingerprintResult> CancelAllAsync(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            // The monitor is stopped first. Its StopAsync takes no token, so cancellationToken
            // affects only the command cancel.
            FingerprintResult monitorResult = await autoIdentifyMonitor.StopAsync().ConfigureAwait(false);
            FingerprintResult commandResult = await commandChannel.CancelAllAsync(cancellationToken).ConfigureAwait(false);
            // A monitor failure takes priority. If the monitor stops cleanly, the command-cancel
            // result is returned; otherwise the monitor result is returned, even when the cancel
            // itself succeeded.
            return monitorResult.Success ? commandResult : monitorResult;
        }

        public async Task<FingerprintResult> OpenAsync(SerialDeviceOptions options, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            // Opening an already open transport returns Ok and ignores options.
            if (transport.IsOpen)
            {
                return FingerprintResult.Ok();
            }

            try
            {
                await transport.OpenAsync(options, cancellationToken).ConfigureAwait(false);
                return FingerprintResult.Ok();
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes a Cancelled result. Any other exception becomes
                // PortOpenFailed, carrying the exception and its message.
                return FingerprintResult.Cancelled("打开 Transport 已取消。");
            }
            catch (Exception exception)
            {
                return FingerprintResult.Fail(FingerprintError.PortOpenFailed, exception.Message, exception);
            }
        }

        public async Task<FingerprintResult> CloseAsync(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            try
            {
                // The order is monitor, then outstanding commands, then the port, so the loop has
                // ended and commands are cancelled before the transport closes. Any
                // non-cancellation exception is reported as TransportUnavailable, and the
                // remaining steps are skipped.
                await autoIdentifyMonitor.StopAsync().ConfigureAwait(false);
                await commandChannel.CancelAllAsync(cancellationToken).ConfigureAwait(false);
                await transport.CloseAsync(cancellationToken).ConfigureAwait(false);
                return FingerprintResult.Ok();
            }
            catch (OperationCanceledException)
            {
                return FingerprintResult.Cancelled("关闭 Transport 已取消。");
            }
            catch (Exception exception)
            {
                return FingerprintResult.Fail(FingerprintError.TransportUnavailable, exception.Message, exception);
            }
        }

        public void Dispose()
        {
            // The flag is set before anything is released, so a repeated call returns at once,
            // even after a release that threw.
            if (disposed)
            {
                return;
            }

            disposed = true;
            // Nested finally blocks release the channel and the transport even if an earlier
            // release throws. Unlike CloseAsync, this path only cancels the monitor and does not
            // wait for its loop.
            try
            {
                autoIdentifyMonitor.Dispose();
            }
            finally
            {
                try
                {
                    commandChannel.Dispose();
                }
                finally
                {
                    transport.Dispose();
                }
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(FingerprintDevice));
            }
        }
    }
}
