/*
 * Manages stored templates. Deleting, clearing and counting forward to the shared Commands object,
 * while reading the index table returns the raw packet from ExecuteAsync for the caller to decode.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintUserManagementService : FingerprintDeviceServiceBase
    {
        internal FingerprintUserManagementService(FingerprintModule commands) : base(commands) { }

        /// <summary>
        /// Deletes count templates starting at pageId, and by default only the one at pageId.
        /// </summary>
        public Task<FingerprintResult> DeleteTemplateAsync(ushort pageId, ushort count = 1, CancellationToken cancellationToken = default) => Commands.DeleteTemplateAsync(pageId, count, cancellationToken);
        public Task<FingerprintResult> ClearDatabaseAsync(CancellationToken cancellationToken = default) => Commands.ClearDatabaseAsync(cancellationToken);
        public Task<FingerprintResult<ushort>> GetValidTemplateCountAsync(CancellationToken cancellationToken = default) => Commands.GetValidTemplateCountAsync(cancellationToken);

        /// <summary>
        /// Sends no parameters and waits at most 3 seconds. The table stays inside the returned
        /// packet.
        /// </summary>
        public Task<FingerprintResult<FingerprintPacket>> ReadIndexTableAsync(CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(FingerprintCommand.ReadIndexTable, new byte[0], System.TimeSpan.FromSeconds(3), cancellationToken);
        }
    }
}
