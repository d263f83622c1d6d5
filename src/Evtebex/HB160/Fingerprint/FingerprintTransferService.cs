/*
 * Moves templates and images between the module and the caller. Each method returns the raw packet
 * result of ExecuteAsync without reshaping it, so callers read the payload from the
 * FingerprintPacket themselves. All three methods allow 60 seconds instead of the 3 seconds used
 * for short commands.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintTransferService : FingerprintDeviceServiceBase
    {
        internal FingerprintTransferService(FingerprintModule commands) : base(commands) { }

        public Task<FingerprintResult<FingerprintPacket>> UploadTemplateAsync(byte bufferId, CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(FingerprintCommand.UploadTemplate, new[] { bufferId }, System.TimeSpan.FromSeconds(60), cancellationToken);
        }

        public Task<FingerprintResult<FingerprintPacket>> UploadImageAsync(CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(FingerprintCommand.UploadImage, new byte[0], System.TimeSpan.FromSeconds(60), cancellationToken);
        }

        public Task<FingerprintResult<FingerprintPacket>> DownloadImageAsync(byte[] imageData, CancellationToken cancellationToken = default)
        {
            // A null image is sent as an empty parameter array, so ExecuteAsync never receives
            // null from this method.
            return ExecuteAsync(FingerprintCommand.DownloadImage, imageData ?? new byte[0], System.TimeSpan.FromSeconds(60), cancellationToken);
        }
    }
}
