/*
 * Describes the byte transport to the sensor: open with serial options, close, write, and events
 * for received bytes, errors, and opened or closed notices. The second WriteAsync adds an optional
 * onWriteStarted callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Serial;

namespace Evtebex.HB160.Fingerprint
{
    internal interface IFingerprintTransport: IDisposable
    {
        bool IsOpen { get; }
        event Action<byte[]>? DataReceived;
        event Action<Exception>? ErrorOccurred;
        event Action? Opened;
        event Action? Closed;
        Task OpenAsync(SerialDeviceOptions options, CancellationToken cancellationToken);
        Task CloseAsync(CancellationToken cancellationToken);
        Task WriteAsync(byte[] data, CancellationToken cancellationToken);

        Task WriteAsync(byte[] data, CancellationToken cancellationToken, Action? onWriteStarted);
    }
}
