/*
 * Wraps device-level commands of the fingerprint module as async calls that return
 * FingerprintResult values. Handshake, password check, parameter reading and LED control go
 * straight to the shared Commands object. The rest go through ExecuteAsync with a fixed 3-second
 * timeout and are then reshaped by SendEmptyAsync, which keeps only success or failure, or by
 * GetDataAsync, which returns the reply data as bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintSystemService : FingerprintDeviceServiceBase
    {
        internal FingerprintSystemService(FingerprintModule commands) : base(commands) { }

        public Task<FingerprintResult> HandshakeAsync(CancellationToken cancellationToken = default) => Commands.HandshakeAsync(cancellationToken);
        public Task<FingerprintResult> VerifyPasswordAsync(uint password = ProtocolConstants.DefaultPassword, CancellationToken cancellationToken = default) => Commands.VerifyPasswordAsync(password, cancellationToken);
        public Task<FingerprintResult<FingerprintModuleParameters>> ReadSystemParametersAsync(CancellationToken cancellationToken = default) => Commands.ReadSystemParametersAsync(cancellationToken);

        public async Task<FingerprintResult<byte[]>> GetChipSerialNumberAsync(CancellationToken cancellationToken = default)
        {
            // The request carries one parameter byte of zero and waits at most 3 seconds for the
            // module's reply.
            var result = await ExecuteAsync(FingerprintCommand.GetChipSerialNumber, new byte[] { 0x00 }, System.TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
            // On success, CopyParameters shapes the reply data and a fixed success message
            // replaces the device's own message. On failure, the error, message, exception and raw
            // confirmation code pass through unchanged.
            return result.Success ? FingerprintResult<byte[]>.Ok(CopyParameters(result.Data), "成功。") : FingerprintResult<byte[]>.Fail(result.Error, result.Message, result.Exception, result.RawConfirmationCode);
        }

        public Task<FingerprintResult> CheckSensorAsync(CancellationToken cancellationToken = default) => SendEmptyAsync(FingerprintCommand.CheckSensor, new byte[0], cancellationToken);
        public Task<FingerprintResult> SleepAsync(CancellationToken cancellationToken = default) => SendEmptyAsync(FingerprintCommand.Sleep, new byte[0], cancellationToken);
        public Task<FingerprintResult> ResetSettingsAsync(CancellationToken cancellationToken = default) => SendEmptyAsync(FingerprintCommand.ResetSettings, new byte[0], cancellationToken);
        /// <summary>
        /// The password goes out as four bytes, most significant first, so the same uint always
        /// produces the same byte order on the wire.
        /// </summary>
        public Task<FingerprintResult> SetPasswordAsync(uint password, CancellationToken cancellationToken = default) => SendEmptyAsync(FingerprintCommand.SetPassword, ToBigEndianBytes(password), cancellationToken);
        public Task<FingerprintResult> SetDeviceAddressAsync(uint address, CancellationToken cancellationToken = default) => SendEmptyAsync(FingerprintCommand.SetDeviceAddress, ToBigEndianBytes(address), cancellationToken);
        public Task<FingerprintResult<byte[]>> GetRandomCodeAsync(CancellationToken cancellationToken = default) => GetDataAsync(FingerprintCommand.GetRandomCode, new byte[0], cancellationToken);
        public Task<FingerprintResult<byte[]>> ReadInformationPageAsync(byte page, CancellationToken cancellationToken = default) => GetDataAsync(FingerprintCommand.ReadInformationPage, new[] { page }, cancellationToken);
        public Task<FingerprintResult> ControlLedAsync(byte mode, byte startColor, byte endColor, byte cycles, CancellationToken cancellationToken = default) => Commands.ControlLedAsync(mode, startColor, endColor, cycles, cancellationToken);

        /// <summary>
        /// Splits a uint into big-endian bytes. For example, 0x12345678 becomes 0x12, 0x34, 0x56,
        /// 0x78, because each cast to byte keeps only the low 8 bits of the shifted value.
        /// </summary>
        private static byte[] ToBigEndianBytes(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// For commands whose reply carries no useful data: the packet is dropped and, unlike
        /// GetDataAsync, the device's own message is kept on success.
        /// </summary>
        private async Task<FingerprintResult> SendEmptyAsync(FingerprintCommand command, byte[] parameters, CancellationToken cancellationToken)
        {
            var result = await ExecuteAsync(command, parameters, System.TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
            return result.Success ? FingerprintResult.Ok(result.Message) : FingerprintResult.Fail(result.Error, result.Message, result.Exception, result.RawConfirmationCode);
        }

        /// <summary>
        /// Same 3-second path as SendEmptyAsync, but a success returns the reply data through
        /// CopyParameters with a fixed success message.
        /// </summary>
        private async Task<FingerprintResult<byte[]>> GetDataAsync(FingerprintCommand command, byte[] parameters, CancellationToken cancellationToken)
        {
            var result = await ExecuteAsync(command, parameters, System.TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
            return result.Success ? FingerprintResult<byte[]>.Ok(CopyParameters(result.Data), "成功。") : FingerprintResult<byte[]>.Fail(result.Error, result.Message, result.Exception, result.RawConfirmationCode);
        }
    }
}
