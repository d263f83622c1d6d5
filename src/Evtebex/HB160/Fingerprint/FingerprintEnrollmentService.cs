using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint;

/// <summary>
/// 手册 3.5「指纹注册」命令组。
/// </summary>
public sealed class FingerprintEnrollmentService : FingerprintDeviceServiceBase
{
    /// <summary>
    /// 使用共享的模块命令入口创建服务。
    /// </summary>
    internal FingerprintEnrollmentService(FingerprintModule commands)
        : base(commands)
    {
    }

    /// <summary>
    /// 合并特征生成模板。
    /// </summary>
    public Task<FingerprintResult> GenerateTemplateAsync(CancellationToken cancellationToken = default) => Commands.GenerateTemplateAsync(cancellationToken);

    /// <summary>
    /// 将缓冲区中的模板存入指定页号。
    /// </summary>
    public Task<FingerprintResult> StoreTemplateAsync(byte bufferId, ushort pageId, CancellationToken cancellationToken = default) => Commands.StoreTemplateAsync(bufferId, pageId, cancellationToken);

    /// <summary>
    /// 下载模板数据；<paramref name="templateData"/> 为 null 时按空数据发送。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> DownloadTemplateAsync(byte bufferId, byte[] templateData, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.DownloadTemplate, (templateData ?? Array.Empty<byte>()).Prepend(bufferId).ToArray(), TimeSpan.FromSeconds(60), cancellationToken);

    /// <summary>
    /// 自动注册指纹到指定页号。
    /// </summary>
    public Task<FingerprintResult> EnrollAsync(ushort pageId, byte enrollCount = 4, ushort parameter = 0x0013, CancellationToken cancellationToken = default) => Commands.EnrollAsync(pageId, enrollCount, parameter, cancellationToken);
}
