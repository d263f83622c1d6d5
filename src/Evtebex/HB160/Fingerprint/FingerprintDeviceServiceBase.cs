/*
 * Gives derived service classes one shared FingerprintModule. They call its typed methods through
 * Commands, or send raw commands through ExecuteAsync, which forwards to the module's
 * packet-returning overload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint;

/// <summary>
/// 对外暴露 HB-160 手册命令分组；所有命令都经由同一个 <see cref="FingerprintModule"/> 发送。
/// </summary>
public abstract class FingerprintDeviceServiceBase
{
    private readonly FingerprintModule _commands;

    private protected FingerprintDeviceServiceBase(FingerprintModule commands)
    {
        // A null module is rejected here, so Commands and ExecuteAsync in every derived service
        // can rely on it.
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
    }

    private protected FingerprintModule Commands => _commands;

    /// <summary>
    /// 发送命令并返回响应包。
    /// </summary>
    protected Task<FingerprintResult<FingerprintPacket>> ExecuteAsync(
        FingerprintCommand command,
        byte[] parameters,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        return _commands.ExecuteCommandAsync(command, parameters, timeout, cancellationToken);
    }

    /// <summary>
    /// 返回响应包的参数；包为 null 时返回空数组。
    /// </summary>
    protected static byte[] CopyParameters(FingerprintPacket? packet)
    {
        return packet is null ? Array.Empty<byte>() : packet.Parameters;
    }
}
