/*
 * Runs arbitrary commands on top of FingerprintDeviceServiceBase and fills in defaults before
 * handing each one to the base class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint
{
    internal sealed class FingerprintRawService : FingerprintDeviceServiceBase
    {
        internal FingerprintRawService(FingerprintCommandService commands) : base(commands)
        {
        }

        public Task<FingerprintResult<FingerprintPacket>> ExecuteAsync(
            FingerprintCommand command,
            byte[] parameters = null,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default)
        {
            // Null parameters become an empty array, and a missing timeout becomes 3 seconds,
            // matching the command service's default.
            return base.ExecuteAsync(command, parameters ?? Array.Empty<byte>(), timeout ?? TimeSpan.FromSeconds(3), cancellationToken);
        }

        public Task<FingerprintResult> CancelAsync(CancellationToken cancellationToken = default)
            => Commands.CancelAsync(cancellationToken);
    }
}
