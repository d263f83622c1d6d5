/*
 * Turns fingerprint confirmation codes into fixed Chinese messages through a single stateless
 * switch, and any code it does not list gets a generic unknown-code message.
 */
namespace Evtebex.HB160.Fingerprint
{
    public static class FingerprintConfirmationCodeExtensions
    {
        /// <summary>
        /// Called as code.ToChineseDescription(); each case returns directly, so case order does
        /// not matter, and an enum member without a case here quietly gets the default message.
        /// </summary>
        public static string ToChineseDescription(this FingerprintConfirmationCode code)
        {
            switch (code)
            {
                case FingerprintConfirmationCode.Success: return "成功";
                // The codes from here to CannotReceiveData cover capture, image quality, matching
                // and template transfer: receive errors, no finger, dry, wet or noisy images, too
                // few features, no match and failed merges or uploads.
                case FingerprintConfirmationCode.PacketReceiveError: return "数据包接收错误";
                case FingerprintConfirmationCode.NoFinger: return "未检测到手指";
                case FingerprintConfirmationCode.CaptureFailed: return "采集图像失败";
                case FingerprintConfirmationCode.ImageTooDry: return "图像过干";
                case FingerprintConfirmationCode.ImageTooWet: return "图像过湿";
                case FingerprintConfirmationCode.ImageTooMessy: return "图像过于杂乱";
                case FingerprintConfirmationCode.FeatureTooFew: return "特征点过少";
                case FingerprintConfirmationCode.NotMatched: return "指纹不匹配";
                case FingerprintConfirmationCode.NotFound: return "未找到匹配指纹";
                case FingerprintConfirmationCode.MergeFailed: return "合并特征失败";
                case FingerprintConfirmationCode.PageOutOfRange: return "模板页超出范围";
                case FingerprintConfirmationCode.InvalidTemplate: return "模板无效";
                case FingerprintConfirmationCode.UploadFailed: return "上传特征失败";
                case FingerprintConfirmationCode.CannotReceiveData: return "无法接收后续数据";
                case FingerprintConfirmationCode.UploadImageFailed: return "上传图像失败";
                case FingerprintConfirmationCode.DeleteFailed: return "删除模板失败";
                case FingerprintConfirmationCode.ClearDatabaseFailed: return "清空指纹库失败";
                case FingerprintConfirmationCode.CannotSleep: return "无法进入休眠";
                case FingerprintConfirmationCode.PasswordIncorrect: return "密码不正确";
                case FingerprintConfirmationCode.ResetFailed: return "复位失败";
                case FingerprintConfirmationCode.NoValidImage: return "没有有效图像";
                case FingerprintConfirmationCode.UpgradeFailed: return "升级失败";
                // A residual fingerprint means a print is still detected on the sensor; this and
                // the flash, random-number, register and notepad messages that follow report
                // faults inside the module.
                case FingerprintConfirmationCode.ResidualFingerprint: return "检测到残留指纹";
                case FingerprintConfirmationCode.FlashError: return "闪存错误";
                case FingerprintConfirmationCode.RandomGenerationFailed: return "随机数生成失败";
                case FingerprintConfirmationCode.RegisterInvalid: return "寄存器无效";
                case FingerprintConfirmationCode.RegisterValueInvalid: return "寄存器值无效";
                case FingerprintConfirmationCode.NotepadPageInvalid: return "记事本页无效";
                case FingerprintConfirmationCode.PortOperationFailed: return "端口操作失败";
                case FingerprintConfirmationCode.AutoEnrollFailed: return "自动注册失败";
                case FingerprintConfirmationCode.DatabaseFull: return "指纹库已满";
                case FingerprintConfirmationCode.DeviceAddressError: return "设备地址错误";
                // PasswordIncorrect and PasswordError are separate members with slightly different
                // wording, so both need their own case.
                case FingerprintConfirmationCode.PasswordError: return "密码错误";
                case FingerprintConfirmationCode.TemplateNotEmpty: return "模板位置非空";
                case FingerprintConfirmationCode.TemplateEmpty: return "模板位置为空";
                case FingerprintConfirmationCode.DatabaseEmpty: return "指纹库为空";
                case FingerprintConfirmationCode.EnrollCountInvalid: return "录入次数无效";
                case FingerprintConfirmationCode.Timeout: return "操作超时";
                case FingerprintConfirmationCode.FingerprintAlreadyExists: return "指纹已存在";
                case FingerprintConfirmationCode.FeatureRelated: return "特征关联错误";
                case FingerprintConfirmationCode.SensorFailure: return "传感器故障";
                case FingerprintConfirmationCode.ModuleInfoNotEmpty: return "模组信息非空";
                case FingerprintConfirmationCode.ModuleInfoEmpty: return "模组信息为空";
                // OTP is kept as a Latin abbreviation inside the Chinese text.
                case FingerprintConfirmationCode.OtpFailure: return "OTP 操作失败";
                // The key and security codes through KeyLocked describe a failed key generation, a
                // missing key, a failed algorithm, an invalid result, a security-level mismatch
                // and a locked key.
                case FingerprintConfirmationCode.KeyGenerationFailed: return "密钥生成失败";
                case FingerprintConfirmationCode.KeyNotFound: return "未找到密钥";
                case FingerprintConfirmationCode.SecurityAlgorithmFailed: return "安全算法执行失败";
                case FingerprintConfirmationCode.SecurityResultInvalid: return "安全结果无效";
                case FingerprintConfirmationCode.FunctionSecurityLevelMismatch: return "功能安全等级不匹配";
                case FingerprintConfirmationCode.KeyLocked: return "密钥已锁定";
                case FingerprintConfirmationCode.ImageAreaTooSmall: return "图像区域过小";
                case FingerprintConfirmationCode.ImageUnavailable: return "图像不可用";
                case FingerprintConfirmationCode.IllegalData: return "非法数据";
                // Reached by Unknown, which FingerprintPacket assigns to every non-acknowledge
                // packet, and by any value not listed above, including the 0xFF fallback
                // FingerprintPacket uses for undefined confirmation bytes unless that value has
                // its own case.
                default: return "未知确认码";
            }
        }
    }
}
