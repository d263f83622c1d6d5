/*
 * Turns each module command into its parameter bytes, hands it with the device address to one
 * CommandDispatcher made per instance, and converts the returned packet result into what callers
 * use. Simple commands wait 3 seconds. Auto-enroll and auto-identify wait 60 seconds and pass a
 * predicate so that only a packet with the expected leading bytes ends the wait. Multi-byte fields
 * are encoded high byte first. Typed readers check success first and then validate the parameter
 * bytes, reporting local parsing problems as ProtocolError with raw code 255 instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Fingerprint;

/// <summary>
/// 将 HB-160 指纹模块的手册命令编码为参数字节，经 <see cref="CommandDispatcher"/>
/// 按设备地址发送并等待响应，再转换为调用方使用的结果。
/// </summary>
internal sealed class FingerprintModule : IDisposable
{
    /// <summary>
    /// 短命令的响应超时。
    /// </summary>
    private static readonly TimeSpan _simpleCommandTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// 自动注册、自动识别等需要等待手指操作的命令超时。
    /// </summary>
    private static readonly TimeSpan _fingerCommandTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// 本类创建的命令分发器；<see cref="Dispose"/> 时一并释放。
    /// </summary>
    private readonly CommandDispatcher _dispatcher;

    /// <summary>
    /// 使用广播地址 0xFFFFFFFF 创建模块。
    /// </summary>
    internal FingerprintModule(IFingerprintTransport transport)
        : this(transport, ProtocolConstants.DefaultDeviceAddress)
    {
    }

    /// <summary>
    /// 使用指定设备地址创建模块；传输层为 null 时抛出 <see cref="ArgumentNullException"/>。
    /// </summary>
    internal FingerprintModule(IFingerprintTransport transport, uint deviceAddress)
    {
        // The check runs before any field is set, so a null transport never leads to a dispatcher
        // being created.
        if (transport is null)
        {
            throw new ArgumentNullException(nameof(transport));
        }

        DeviceAddress = deviceAddress;
        // Every command sent through this instance goes through this single dispatcher, including
        // commands from the service classes that share the module, so PendingCommandCount covers
        // all of them.
        _dispatcher = new CommandDispatcher(transport);
    }

    /// <summary>
    /// 每条命令使用的设备地址。
    /// </summary>
    public uint DeviceAddress { get; }

    /// <summary>
    /// 分发器中尚未完成的命令数。
    /// </summary>
    public int PendingCommandCount => _dispatcher.PendingCount;

    /// <summary>
    /// 发送命令并返回首个响应包。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> ExecuteCommandAsync(
        FingerprintCommand command,
        byte[] parameters,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Passing a null predicate means no completion test is applied, so the first response
        // packet settles the call.
        return ExecuteCommandAsync(command, parameters, timeout, null, cancellationToken);
    }

    /// <summary>
    /// 发送命令，并在给出 <paramref name="completionPredicate"/> 时等待其认可的响应包。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> ExecuteCommandAsync(
        FingerprintCommand command,
        byte[] parameters,
        TimeSpan timeout,
        Func<FingerprintPacket, bool>? completionPredicate,
        CancellationToken cancellationToken = default)
    {
        // parameters 为 null 时按空参数处理，让手册中只有命令字节的指令无需调用方
        // 显式创建空数组。
        var payload = parameters ?? Array.Empty<byte>();
        // The payload is never null from here on. The dispatcher receives the fixed device address
        // with every command, and its result is returned unchanged.
        return _dispatcher.EnqueueCommandAsync(
            DeviceAddress,
            command,
            payload,
            timeout,
            completionPredicate,
            cancellationToken);
    }

    /// <summary>
    /// 发送握手命令。
    /// </summary>
    public Task<FingerprintResult> HandshakeAsync(CancellationToken cancellationToken = default)
    {
        // Handshake has no parameter bytes, so only the command itself is sent, within the
        // 3-second timeout.
        return ExecuteAsync(
            FingerprintCommand.Handshake,
            Array.Empty<byte>(),
            _simpleCommandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// 校验模块密码。
    /// </summary>
    public Task<FingerprintResult> VerifyPasswordAsync(uint password = ProtocolConstants.DefaultPassword, CancellationToken cancellationToken = default)
    {
        // 模块密码为 uint32，手册采用高位在前传输；这里固定编码，避免随机器字节序
        // 变化改变物理线路内容。
        return ExecuteAsync(
            FingerprintCommand.VerifyPassword,
            BigEndianUInt32(password),
            _simpleCommandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// 读取并解析模块系统参数；解析失败时返回协议错误。
    /// </summary>
    public async Task<FingerprintResult<FingerprintModuleParameters>> ReadSystemParametersAsync(
        CancellationToken cancellationToken = default)
    {
        // The packet-returning overload is used here instead of ExecuteAsync because the
        // parameters must be parsed.
        var response = await ExecuteCommandAsync(
            FingerprintCommand.ReadSystemParameters,
            Array.Empty<byte>(),
            _simpleCommandTimeout,
            cancellationToken).ConfigureAwait(false);
        if (!response.Success)
        {
            // A transport, timeout or device failure is passed through with its error, message,
            // exception and raw confirmation code, so the caller sees the original cause.
            return FingerprintResult<FingerprintModuleParameters>.Fail(
                response.Error,
                response.Message,
                response.Exception,
                response.RawConfirmationCode);
        }

        try
        {
            // Data is assumed present on a successful response. Any exception from Parse,
            // including one caused by a malformed parameter block, is caught below.
            var parameters = FingerprintModuleParameters.Parse(response.Data!.Parameters);
            return FingerprintResult<FingerprintModuleParameters>.Ok(parameters, "成功。");
        }
        catch (Exception exception)
        {
            // 固件可以返回总线和状态码合法的参数包；本地规格解析属于协议结果转换，
            // 不能让解析异常越过 Task 返回值泄漏给应用层。
            return FingerprintResult<FingerprintModuleParameters>.Fail(
                FingerprintError.ProtocolError,
                exception.Message,
                exception,
                255);
        }
    }

    /// <summary>
    /// 采集指纹图像。
    /// </summary>
    public Task<FingerprintResult> CaptureImageAsync(CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(
            FingerprintCommand.GetImage,
            Array.Empty<byte>(),
            _simpleCommandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// 由图像生成特征并放入指定缓冲区。
    /// </summary>
    public Task<FingerprintResult> GenerateFeatureAsync(byte bufferId, CancellationToken cancellationToken = default)
    {
        // The payload is the single buffer number; for example, buffer 2 is sent as the one byte
        // 0x02.
        return ExecuteAsync(
            FingerprintCommand.GenerateFeature,
            new[] { bufferId },
            _simpleCommandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// 合并特征生成模板。
    /// </summary>
    public Task<FingerprintResult> GenerateTemplateAsync(CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(
            FingerprintCommand.GenerateTemplate,
            Array.Empty<byte>(),
            _simpleCommandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// 将缓冲区中的模板存入指定页号。
    /// </summary>
    public Task<FingerprintResult> StoreTemplateAsync(byte bufferId, ushort pageId, CancellationToken cancellationToken = default)
    {
        // Three bytes: the buffer number, then the page number high byte first. For example,
        // buffer 1 with page 300 (0x012C) gives 01 01 2C.
        return ExecuteAsync(
            FingerprintCommand.StoreTemplate,
            new[] { bufferId, (byte)(pageId >> 8), unchecked((byte)pageId) },
            _simpleCommandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// 从指定页号起删除若干模板。
    /// </summary>
    public Task<FingerprintResult> DeleteTemplateAsync(ushort pageId, ushort count = 1, CancellationToken cancellationToken = default)
    {
        // Four bytes, page then count, each high byte first. Page 300 with count 2 gives 01 2C 00
        // 02, and the default count sends 00 01.
        return ExecuteAsync(
            FingerprintCommand.DeleteTemplate,
            new[]
            {
                (byte)(pageId >> 8), unchecked((byte)pageId),
                (byte)(count >> 8), unchecked((byte)count),
            },
            _simpleCommandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// 清空指纹库。
    /// </summary>
    public Task<FingerprintResult> ClearDatabaseAsync(CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(
            FingerprintCommand.ClearDatabase,
            Array.Empty<byte>(),
            _simpleCommandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// 读取有效模板数量；响应不足两字节时返回协议错误。
    /// </summary>
    public async Task<FingerprintResult<ushort>> GetValidTemplateCountAsync(CancellationToken cancellationToken = default)
    {
        var response = await ExecuteCommandAsync(
            FingerprintCommand.GetValidTemplateCount,
            Array.Empty<byte>(),
            _simpleCommandTimeout,
            cancellationToken).ConfigureAwait(false);
        if (!response.Success)
        {
            return FingerprintResult<ushort>.Fail(
                response.Error,
                response.Message,
                response.Exception,
                response.RawConfirmationCode);
        }

        var parameters = response.Data!.Parameters;
        // Checked before reading, so a short parameter block becomes a ProtocolError with raw code
        // 255 instead of an index exception.
        if (parameters.Length < 2)
        {
            return FingerprintResult<ushort>.Fail(
                FingerprintError.ProtocolError,
                "有效模板数量响应长度不足。",
                rawConfirmationCode: 255);
        }

        return FingerprintResult<ushort>.Ok(BigEndianConverter.ReadUInt16BigEndian(parameters), "成功。");
    }

    /// <summary>
    /// 自动注册指纹到指定页号，等待模块报告注册完成。
    /// </summary>
    public Task<FingerprintResult> EnrollAsync(
        ushort pageId,
        byte enrollCount = 4,
        ushort parameter = 0x0013,
        CancellationToken cancellationToken = default)
    {
        // With the defaults and page 5 the payload is 00 05 04 00 13: the page high byte first,
        // the enroll count, then the parameter word high byte first. The 60-second timeout covers
        // the finger presses the command waits for.
        return ExecuteAsync(
            FingerprintCommand.AutoEnroll,
            new[]
            {
                // 页号为 uint16 高位在前。
                (byte)(pageId >> 8), unchecked((byte)pageId),
                enrollCount,
                (byte)(parameter >> 8), unchecked((byte)parameter),
            },
            _fingerCommandTimeout,
            completionPredicate: static packet =>
            {
                // 仅参数以 0x06、0xF2 开头的包视为注册完成。
                var parameters = packet.Parameters;
                // Length is checked first so shorter packets are never indexed. Any packet whose
                // first two bytes are not 0x06 then 0xF2 does not count as completion.
                return parameters.Length >= 2
                    && parameters[0] == 0x06
                    && parameters[1] == 0xF2;
            },
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// 自动识别指纹，返回命中的页号和匹配分数。
    /// </summary>
    public async Task<FingerprintResult<FingerprintIdentifyInfo>> IdentifyAsync(
        byte securityLevel = 3,
        ushort startPage = ushort.MaxValue,
        ushort pageCount = 3,
        CancellationToken cancellationToken = default)
    {
        // The payload is the security level, then the start page and the page count, each high
        // byte first. With the defaults it is 03 FF FF 00 03.
        var response = await ExecuteCommandAsync(
            FingerprintCommand.AutoIdentify,
            new[]
            {
                securityLevel,
                (byte)(startPage >> 8), unchecked((byte)startPage),
                (byte)(pageCount >> 8), unchecked((byte)pageCount),
            },
            _fingerCommandTimeout,
            static packet =>
            {
                var parameters = packet.Parameters;
                // Only the first byte is tested, and an empty parameter block is rejected before
                // it is indexed.
                return parameters.Length != 0 && parameters[0] == 0x05;
            },
            cancellationToken).ConfigureAwait(false);
        if (!response.Success)
        {
            return FingerprintResult<FingerprintIdentifyInfo>.Fail(
                response.Error,
                response.Message,
                response.Exception,
                response.RawConfirmationCode);
        }

        var parameters = response.Data!.Parameters;
        // The predicate only checked the first byte, so a completing packet can still be too
        // short. It needs at least five bytes (the marker plus two 2-byte fields); otherwise it
        // fails as ProtocolError with raw code 255, like the other local parse failures.
        if (parameters.Length < 5 || parameters[0] != 0x05)
        {
            return FingerprintResult<FingerprintIdentifyInfo>.Fail(
                FingerprintError.ProtocolError,
                "自动识别响应参数长度或标识无效。",
                rawConfirmationCode: 255);
        }

        // Bytes 1–2 hold the page number and bytes 3–4 hold the match score; each pair is copied
        // into its own array for the converter.
        var pageId = BigEndianConverter.ReadUInt16BigEndian(new[] { parameters[1], parameters[2] });
        var matchScore = BigEndianConverter.ReadUInt16BigEndian(new[] { parameters[3], parameters[4] });
        return FingerprintResult<FingerprintIdentifyInfo>.Ok(new FingerprintIdentifyInfo(pageId, matchScore), "成功。");
    }

    /// <summary>
    /// 取消当前命令。
    /// </summary>
    public Task<FingerprintResult> CancelAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation bypasses ExecuteCommandAsync and goes straight to the dispatcher with this
        // instance's device address.
        return _dispatcher.CancelCommandAsync(DeviceAddress, cancellationToken);
    }

    /// <summary>
    /// 取消全部命令。
    /// </summary>
    public Task<FingerprintResult> CancelAllAsync(CancellationToken cancellationToken = default)
    {
        // Like CancelAsync, this goes to the dispatcher directly and not through the command path.
        return _dispatcher.CancelAllCommandsAsync(DeviceAddress, cancellationToken);
    }

    /// <summary>
    /// 控制 LED 的模式、起止颜色和循环次数。
    /// </summary>
    public Task<FingerprintResult> ControlLedAsync(
        byte mode,
        byte startColor,
        byte endColor,
        byte cycles,
        CancellationToken cancellationToken = default)
    {
        // Four bytes in the order mode, start color, end color, cycles, each sent exactly as
        // given.
        return ExecuteAsync(
            FingerprintCommand.ControlLed,
            new[] { mode, startColor, endColor, cycles },
            _simpleCommandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// 释放本类创建的命令分发器。
    /// </summary>
    public void Dispose()
    {
        // 只释放本类创建的命令分发器。
        _dispatcher.Dispose();
    }

    /// <summary>
    /// 将 uint32 按高位在前编码为 4 字节。
    /// </summary>
    private static byte[] BigEndianUInt32(uint value)
    {
        // Shifting by 24, 16, 8 and 0 bits takes the bytes from most to least significant, so
        // 0x12345678 becomes 12 34 56 78. The unchecked casts make the truncation to byte
        // explicit.
        return new[]
        {
            unchecked((byte)(value >> 24)),
            unchecked((byte)(value >> 16)),
            unchecked((byte)(value >> 8)),
            unchecked((byte)value),
        };
    }

    /// <summary>
    /// 执行命令并只返回成功或失败。
    /// </summary>
    private async Task<FingerprintResult> ExecuteAsync(
        FingerprintCommand command,
        byte[] parameters,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Delegates with a null predicate, so the first response packet settles the command.
        return await ExecuteAsync(command, parameters, timeout, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 执行命令，按完成判定等待响应，并只返回成功或失败。
    /// </summary>
    private async Task<FingerprintResult> ExecuteAsync(
        FingerprintCommand command,
        byte[] parameters,
        TimeSpan timeout,
        Func<FingerprintPacket, bool>? completionPredicate,
        CancellationToken cancellationToken)
    {
        var response = await ExecuteCommandAsync(command, parameters, timeout, completionPredicate, cancellationToken).ConfigureAwait(false);
        // On success the packet data is dropped and only the message is kept.
        if (response.Success)
        {
            return FingerprintResult.Ok(response.Message);
        }

        // Failure details, including the raw confirmation code, are copied across unchanged.
        return FingerprintResult.Fail(response.Error, response.Message, response.Exception, response.RawConfirmationCode);
    }
}
