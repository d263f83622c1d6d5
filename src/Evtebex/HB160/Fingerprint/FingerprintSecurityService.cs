/*
 * Sends the key-pair and ciphertext commands through the shared module's packet-returning path.
 * Key and ciphertext reads use 3-second timeouts, while ciphertext store and search use 60
 * seconds. Methods that take a byte array send it as the whole parameter block, so callers encode
 * the fields themselves. Only LockKeyPairAsync reduces the packet result to success or failure,
 * through a private helper.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint;

/// <summary>
/// 手册 3.7「配置类」中的密钥和安全命令组。
/// </summary>
public sealed class FingerprintSecurityService : FingerprintDeviceServiceBase
{
    /// <summary>
    /// 使用共享的模块命令入口创建服务。
    /// </summary>
    internal FingerprintSecurityService(FingerprintModule commands)
        : base(commands)
    {
    }

    /// <summary>
    /// 读取密钥对。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> GetKeyPairAsync(CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.GetKeyPair, Array.Empty<byte>(), TimeSpan.FromSeconds(3), cancellationToken);

    /// <summary>
    /// 锁定密钥对，只返回成功或失败。
    /// </summary>
    public Task<FingerprintResult> LockKeyPairAsync(CancellationToken cancellationToken = default)
    {
        // The lock sends no parameter bytes, and the response packet is discarded once its success
        // is known.
        return ExecuteWithoutPayloadAsync(FingerprintCommand.LockKeyPair, cancellationToken);
    }

    /// <summary>
    /// 获取密文；<paramref name="parameters"/> 为 null 时按空参数发送。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> GetCiphertextAsync(byte[] parameters, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.GetCiphertext, parameters ?? Array.Empty<byte>(), TimeSpan.FromSeconds(3), cancellationToken);

    /// <summary>
    /// 以密文方式存储模板；<paramref name="parameters"/> 为 null 时按空参数发送。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> StoreTemplateAsync(byte[] parameters, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.SecurityStoreTemplate, parameters ?? Array.Empty<byte>(), TimeSpan.FromSeconds(60), cancellationToken);

    /// <summary>
    /// 以密文方式搜索；<paramref name="parameters"/> 为 null 时按空参数发送。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> SearchAsync(byte[] parameters, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.SecuritySearch, parameters ?? Array.Empty<byte>(), TimeSpan.FromSeconds(60), cancellationToken);

    /// <summary>
    /// 发送无参数命令，并把响应转换为成功或失败。
    /// </summary>
    private async Task<FingerprintResult> ExecuteWithoutPayloadAsync(FingerprintCommand command, CancellationToken cancellationToken)
    {
        // Calls the inherited packet-returning ExecuteAsync with a 3-second timeout, the same one
        // the other short key commands use.
        var response = await ExecuteAsync(command, Array.Empty<byte>(), TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        // On failure the error, message, exception and raw confirmation code are copied across
        // unchanged, so LockKeyPairAsync reports the same cause as the packet result.
        return response.Success
            ? FingerprintResult.Ok(response.Message)
            : FingerprintResult.Fail(response.Error, response.Message, response.Exception, response.RawConfirmationCode);
    }
}
