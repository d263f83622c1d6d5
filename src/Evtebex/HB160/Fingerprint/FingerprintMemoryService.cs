using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint;

/// <summary>
/// 手册 3.3「内存操作」命令组。
/// </summary>
public sealed class FingerprintMemoryService : FingerprintDeviceServiceBase
{
    /// <summary>
    /// 使用共享的模块命令入口创建服务。
    /// </summary>
    internal FingerprintMemoryService(FingerprintModule commands)
        : base(commands)
    {
    }

    /// <summary>
    /// 写寄存器；<paramref name="parameters"/> 为 null 时按空参数发送。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> WriteRegisterAsync(byte[] parameters, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.WriteRegister, parameters ?? Array.Empty<byte>(), TimeSpan.FromSeconds(3), cancellationToken);

    /// <summary>
    /// 写记事本；<paramref name="parameters"/> 为 null 时按空参数发送。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> WriteNotepadAsync(byte[] parameters, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.WriteNotepad, parameters ?? Array.Empty<byte>(), TimeSpan.FromSeconds(3), cancellationToken);

    /// <summary>
    /// 读记事本；<paramref name="parameters"/> 为 null 时按空参数发送。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> ReadNotepadAsync(byte[] parameters, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.ReadNotepad, parameters ?? Array.Empty<byte>(), TimeSpan.FromSeconds(3), cancellationToken);

    /// <summary>
    /// 采集注册用图像。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> GetEnrollImageAsync(CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.GetEnrollImage, Array.Empty<byte>(), TimeSpan.FromSeconds(3), cancellationToken);
}
