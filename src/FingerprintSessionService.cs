/*
 * Lets internal callers send any command through the shared module with optional parameters and
 * timeout, and cancel the module's current command.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Fingerprint;

/// <summary>
/// 发送任意手册命令的通用入口；未给出超时时使用 3 秒。
/// </summary>
internal sealed class FingerprintSessionService : FingerprintDeviceServiceBase
{
    /// <summary>
    /// 使用共享的模块命令入口创建服务。
    /// </summary>
    internal FingerprintSessionService(FingerprintModule commands)
        : base(commands)
    {
    }

    /// <summary>
    /// 发送命令；参数为 null 时按空参数发送，超时为 null 时使用 3 秒。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> ExecuteAsync(
        FingerprintCommand command,
        byte[]? parameters = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // The base qualifier is required: this method's parameters accept the same arguments, so
        // an unqualified call would resolve back to this method and recurse.
        return base.ExecuteAsync(command, parameters ?? Array.Empty<byte>(), timeout ?? TimeSpan.FromSeconds(3), cancellationToken);
    }

    /// <summary>
    /// 取消当前命令。
    /// </summary>
    public Task<FingerprintResult> CancelAsync(CancellationToken cancellationToken = default) => Commands.CancelAsync(cancellationToken);
}
