/*
 * Typed command API over a fixed device address and a FingerprintCommandExecutor. Each method
 * encodes its arguments as big-endian parameter bytes and runs the command through the executor
 * with a timeout and an optional completion predicate. The response packet is then either reduced
 * to a plain FingerprintResult or decoded into a typed value. Executor failures pass through with
 * their error, message, exception and raw confirmation code unchanged. Decoding problems become
 * ProtocolError results instead of exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint
{
    internal sealed class FingerprintCommandService : IDisposable
    {
        /// <summary>
        /// Used by ordinary commands; the 60-second timeout is used only by auto enroll and auto
        /// identify, which also supply a completion predicate.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan LongOperationTimeout = TimeSpan.FromSeconds(60);

        private readonly FingerprintCommandExecutor m_executor;

        /// <summary>
        /// Uses 0xFFFFFFFF as the device address when none is given.
        /// </summary>
        internal FingerprintCommandService(IFingerprintTransport transport)
            : this(transport, 0xFFFFFFFFu)
        {
        }

        internal FingerprintCommandService(IFingerprintTransport transport, uint deviceAddress)
        {
            if (transport == null)
            {
                throw new ArgumentNullException(nameof(transport));
            }

            // The address stays fixed for the service's lifetime and is sent with every command,
            // including cancels.
            DeviceAddress = deviceAddress;
            m_executor = new FingerprintCommandExecutor(transport);
        }

        public uint DeviceAddress { get; }
        public int PendingCommandCount => m_executor.PendingCommandCount;

        public Task<FingerprintResult<FingerprintPacket>> ExecuteCommandAsync(
            FingerprintCommand command,
            byte[] parameters,
            TimeSpan timeout,
            CancellationToken cancellationToken = default)
        {
            return ExecuteCommandAsync(command, parameters, timeout, null, cancellationToken);
        }

        /// <summary>
        /// completionPredicate is passed to the executor unchanged, and null parameters become an
        /// empty array so the executor never receives null.
        /// </summary>
        public Task<FingerprintResult<FingerprintPacket>> ExecuteCommandAsync(
            FingerprintCommand command,
            byte[] parameters,
            TimeSpan timeout,
            Func<FingerprintPacket, bool> completionPredicate,
            CancellationToken cancellationToken = default)
        {
            return m_executor.ExecuteAsync(DeviceAddress, command, parameters ?? Array.Empty<byte>(), timeout, completionPredicate, cancellationToken);
        }

        public Task<FingerprintResult> HandshakeAsync(CancellationToken cancellationToken = default)
        {
            return ExecuteUnitCommandAsync(FingerprintCommand.HandShake, Array.Empty<byte>(), DefaultTimeout, cancellationToken);
        }

        public Task<FingerprintResult> VerifyPasswordAsync(uint password = 0, CancellationToken cancellationToken = default)
        {
            // The password is sent as four big-endian bytes, e.g. 0x12345678 as 12 34 56 78; the
            // default is 0.
            return ExecuteUnitCommandAsync(FingerprintCommand.VfyPwd, UInt32ToBytes(password), DefaultTimeout, cancellationToken);
        }

        public async Task<FingerprintResult<FingerprintModuleParameters>> ReadSystemParametersAsync(CancellationToken cancellationToken = default)
        {
            FingerprintResult<FingerprintPacket> result = await ExecuteCommandAsync(FingerprintCommand.ReadSysPara, Array.Empty<byte>(), DefaultTimeout, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                return FingerprintResult<FingerprintModuleParameters>.Fail(result.Error, result.Message, result.Exception, result.RawConfirmationCode);
            }

            // Parse runs on the response parameters; any exception it throws becomes a
            // ProtocolError failure with the exception attached.
            try
            {
                FingerprintModuleParameters parameters = FingerprintModuleParameters.Parse(result.Data.Parameters);
                return FingerprintResult<FingerprintModuleParameters>.Ok(parameters);
            }
            catch (Exception exception)
            {
                return FingerprintResult<FingerprintModuleParameters>.Fail(FingerprintError.ProtocolError, exception.Message, exception);
            }
        }

        public Task<FingerprintResult> CaptureImageAsync(CancellationToken cancellationToken = default)
        {
            return ExecuteUnitCommandAsync(FingerprintCommand.GetImage, Array.Empty<byte>(), DefaultTimeout, cancellationToken);
        }

        public Task<FingerprintResult> GenerateFeatureAsync(byte bufferId, CancellationToken cancellationToken = default)
        {
            return ExecuteUnitCommandAsync(FingerprintCommand.GenChar, new[] { bufferId }, DefaultTimeout, cancellationToken);
        }

        public Task<FingerprintResult> GenerateTemplateAsync(CancellationToken cancellationToken = default)
        {
            return ExecuteUnitCommandAsync(FingerprintCommand.RegModel, Array.Empty<byte>(), DefaultTimeout, cancellationToken);
        }

        public Task<FingerprintResult> StoreTemplateAsync(byte bufferId, ushort pageId, CancellationToken cancellationToken = default)
        {
            // The page follows the buffer id, high byte first; e.g. buffer 1 and page 300 (0x012C)
            // send 01 01 2C.
            return ExecuteUnitCommandAsync(FingerprintCommand.Store, new[] { bufferId, (byte)(pageId >> 8), (byte)pageId }, DefaultTimeout, cancellationToken);
        }

        public Task<FingerprintResult> DeleteTemplateAsync(ushort pageId, ushort count = 1, CancellationToken cancellationToken = default)
        {
            // The start page comes first and then the count, both big-endian; deleting 3 templates
            // from page 10 sends 00 0A 00 03.
            return ExecuteUnitCommandAsync(FingerprintCommand.DeletChar, new[] { (byte)(pageId >> 8), (byte)pageId, (byte)(count >> 8), (byte)count }, DefaultTimeout, cancellationToken);
        }

        public Task<FingerprintResult> ClearDatabaseAsync(CancellationToken cancellationToken = default)
        {
            return ExecuteUnitCommandAsync(FingerprintCommand.Empty, Array.Empty<byte>(), DefaultTimeout, cancellationToken);
        }

        public async Task<FingerprintResult<ushort>> GetValidTemplateCountAsync(CancellationToken cancellationToken = default)
        {
            FingerprintResult<FingerprintPacket> result = await ExecuteCommandAsync(FingerprintCommand.ValidTempleteNum, Array.Empty<byte>(), DefaultTimeout, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                return FingerprintResult<ushort>.Fail(result.Error, result.Message, result.Exception, result.RawConfirmationCode);
            }

            byte[] parameters = result.Data.Parameters;
            // Fewer than two parameter bytes cannot hold the count, so a ProtocolError is returned
            // instead of reading out of range.
            if (parameters.Length < 2)
            {
                return FingerprintResult<ushort>.Fail(FingerprintError.ProtocolError, "有效模板数量响应长度不足。");
            }

            // Only the first two bytes are read; e.g. 00 2A gives 42.
            return FingerprintResult<ushort>.Ok(FingerprintEndian.ReadUInt16BigEndian(parameters));
        }

        public Task<FingerprintResult> EnrollAsync(ushort pageId, byte enrollCount = 4, ushort parameter = 19, CancellationToken cancellationToken = default)
        {
            // The parameters are the page (2 bytes), enrollCount and then parameter (2 bytes);
            // with the defaults and page 5 this sends 00 05 04 00 13. IsAutoEnrollComplete is
            // passed as the completion predicate.
            return ExecuteUnitCommandAsync(
                FingerprintCommand.AutoEnroll,
                new[] { (byte)(pageId >> 8), (byte)pageId, enrollCount, (byte)(parameter >> 8), (byte)parameter },
                LongOperationTimeout,
                IsAutoEnrollComplete,
                cancellationToken);
        }

        /// <summary>
        /// The parameters are securityLevel, startPage and pageCount, with the last two big-endian;
        /// the defaults send 03 FF FF 00 03.
        /// </summary>
        public async Task<FingerprintResult<FingerprintIdentifyInfo>> IdentifyAsync(byte securityLevel = 3, ushort startPage = 65535, ushort pageCount = 3, CancellationToken cancellationToken = default)
        {
            FingerprintResult<FingerprintPacket> result = await ExecuteCommandAsync(
                FingerprintCommand.AutoIdentify,
                new[] { securityLevel, (byte)(startPage >> 8), (byte)startPage, (byte)(pageCount >> 8), (byte)pageCount },
                LongOperationTimeout,
                IsAutoIdentifyComplete,
                cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                return FingerprintResult<FingerprintIdentifyInfo>.Fail(result.Error, result.Message, result.Exception, result.RawConfirmationCode);
            }

            byte[] parameters = result.Data.Parameters;
            // The first parameter byte must repeat the AutoIdentify opcode, and at least four more
            // bytes must follow it.
            if (parameters.Length < 5 || parameters[0] != (byte)FingerprintOpcode.AutoIdentify)
            {
                return FingerprintResult<FingerprintIdentifyInfo>.Fail(FingerprintError.ProtocolError, "自动识别响应参数长度或标识无效。", null, result.RawConfirmationCode);
            }

            // Bytes 1-2 and bytes 3-4 are each read big-endian and passed to
            // FingerprintIdentifyInfo in that order; e.g. parameters op 00 07 00 50 give 7 and 80.
            var info = new FingerprintIdentifyInfo(
                FingerprintEndian.ReadUInt16BigEndian(new[] { parameters[1], parameters[2] }),
                FingerprintEndian.ReadUInt16BigEndian(new[] { parameters[3], parameters[4] }));
            return FingerprintResult<FingerprintIdentifyInfo>.Ok(info);
        }

        /// <summary>
        /// Cancels through the executor and passes this service's address; CancelAllAsync differs
        /// only in calling the executor's CancelAllAsync.
        /// </summary>
        public Task<FingerprintResult> CancelAsync(CancellationToken cancellationToken = default)
        {
            return m_executor.CancelCurrentAsync(DeviceAddress, cancellationToken);
        }

        public Task<FingerprintResult> CancelAllAsync(CancellationToken cancellationToken = default)
        {
            return m_executor.CancelAllAsync(DeviceAddress, cancellationToken);
        }

        public Task<FingerprintResult> ControlLedAsync(byte mode, byte startColor, byte endColor, byte cycles, CancellationToken cancellationToken = default)
        {
            // The four bytes are sent in the given order; no range checks are done here.
            return ExecuteUnitCommandAsync(FingerprintCommand.Control, new[] { mode, startColor, endColor, cycles }, DefaultTimeout, cancellationToken);
        }

        /// <summary>
        /// Only the executor is disposed here.
        /// </summary>
        public void Dispose()
        {
            m_executor.Dispose();
        }

        private async Task<FingerprintResult> ExecuteUnitCommandAsync(FingerprintCommand command, byte[] parameters, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return await ExecuteUnitCommandAsync(command, parameters, timeout, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A success keeps only the message and discards the response packet, so callers that need
        /// its data must use ExecuteCommandAsync.
        /// </summary>
        private async Task<FingerprintResult> ExecuteUnitCommandAsync(FingerprintCommand command, byte[] parameters, TimeSpan timeout, Func<FingerprintPacket, bool> completionPredicate, CancellationToken cancellationToken)
        {
            FingerprintResult<FingerprintPacket> result = await ExecuteCommandAsync(command, parameters, timeout, completionPredicate, cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                return FingerprintResult.Ok(result.Message);
            }

            return FingerprintResult.Fail(result.Error, result.Message, result.Exception, result.RawConfirmationCode);
        }

        private static byte[] UInt32ToBytes(uint value)
        {
            return new[]
            {
                (byte)(value >> 24),
                (byte)(value >> 16),
                (byte)(value >> 8),
                (byte)value
            };
        }

        /// <summary>
        /// True only when the parameters start with the AutoEnroll opcode followed by the
        /// EnrollSuccessOrPartial step; a parameter array shorter than two bytes never counts as
        /// complete.
        /// </summary>
        private static bool IsAutoEnrollComplete(FingerprintPacket packet)
        {
            byte[] parameters = packet.Parameters;
            return parameters.Length >= 2
                && parameters[0] == (byte)FingerprintOpcode.AutoEnroll
                && parameters[1] == (byte)FingerprintStep.EnrollSuccessOrPartial;
        }

        /// <summary>
        /// Any packet whose first parameter byte is the AutoIdentify opcode counts as complete,
        /// whatever follows; IdentifyAsync checks the length afterwards.
        /// </summary>
        private static bool IsAutoIdentifyComplete(FingerprintPacket packet)
        {
            byte[] parameters = packet.Parameters;
            return parameters.Length > 0
                && parameters[0] == (byte)FingerprintOpcode.AutoIdentify;
        }
    }
}
