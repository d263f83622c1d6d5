using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evtebex.HB160.Fingerprint;

/// <summary>
/// 手册 3.4「指纹识别」命令组。
/// </summary>
public sealed class FingerprintRecognitionService : FingerprintDeviceServiceBase
{
    /// <summary>
    /// 使用共享的模块命令入口创建服务。
    /// </summary>
    internal FingerprintRecognitionService(FingerprintModule commands)
        : base(commands)
    {
    }

    /// <summary>
    /// 采集指纹图像。
    /// </summary>
    public Task<FingerprintResult> CaptureImageAsync(CancellationToken cancellationToken = default) => Commands.CaptureImageAsync(cancellationToken);

    /// <summary>
    /// 由图像生成特征并放入指定缓冲区。
    /// </summary>
    public Task<FingerprintResult> GenerateFeatureAsync(byte bufferId, CancellationToken cancellationToken = default) => Commands.GenerateFeatureAsync(bufferId, cancellationToken);

    /// <summary>
    /// 比对两个缓冲区中的特征。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> MatchAsync(byte firstBuffer, byte secondBuffer, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.Match, new[] { firstBuffer, secondBuffer }, TimeSpan.FromSeconds(3), cancellationToken);

    /// <summary>
    /// 在指定页范围内搜索指纹。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> SearchAsync(byte securityLevel, ushort startPage, ushort pageCount, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.Search, new[] { securityLevel, (byte)(startPage >> 8), unchecked((byte)startPage), (byte)(pageCount >> 8), unchecked((byte)pageCount) }, TimeSpan.FromSeconds(3), cancellationToken);

    /// <summary>
    /// 将指定页号的模板载入缓冲区。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> LoadTemplateAsync(byte bufferId, ushort pageId, CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.LoadTemplate, new[] { bufferId, (byte)(pageId >> 8), unchecked((byte)pageId) }, TimeSpan.FromSeconds(3), cancellationToken);

    /// <summary>
    /// 自动识别指纹，返回命中的页号和匹配分数。
    /// </summary>
    public Task<FingerprintResult<FingerprintIdentifyInfo>> IdentifyAsync(byte securityLevel = 3, ushort startPage = ushort.MaxValue, ushort pageCount = 3, CancellationToken cancellationToken = default) => Commands.IdentifyAsync(securityLevel, startPage, pageCount, cancellationToken);

    /// <summary>
    /// 读取图像信息。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> GetImageInfoAsync(CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.GetImageInfo, Array.Empty<byte>(), TimeSpan.FromSeconds(3), cancellationToken);

    /// <summary>
    /// 搜索当前按压的指纹。
    /// </summary>
    public Task<FingerprintResult<FingerprintPacket>> SearchCurrentFingerprintAsync(CancellationToken cancellationToken = default) => ExecuteAsync(FingerprintCommand.SearchCurrentFingerprint, Array.Empty<byte>(), TimeSpan.FromSeconds(3), cancellationToken);
}
