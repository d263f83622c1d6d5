/*
 * Defines the public enumerations shared by the fingerprint runtime. Command, confirmation and
 * packet type codes are byte-sized and map directly onto single protocol bytes, alongside the
 * runtime's own error, log level and monitor state values. All members have explicit numbers, so
 * the values stay fixed. Casting a received byte yields the matching member, or for an unlisted
 * byte an unnamed value that Enum.IsDefined rejects.
 */
namespace Evtebex.HB160.Fingerprint
{
    /// <summary>
    /// 指纹模块指令码。
    /// </summary>
    public enum FingerprintCommand : byte
    {
        /// <summary>
        /// Values are sparse; for example, 16, 17 and 23 have no member.
        /// </summary>
        GetImage = 1,
        GenerateFeature = 2,
        Match = 3,
        Search = 4,
        GenerateTemplate = 5,
        StoreTemplate = 6,
        LoadTemplate = 7,
        UploadTemplate = 8,
        DownloadTemplate = 9,
        UploadImage = 10,
        DownloadImage = 11,
        DeleteTemplate = 12,
        ClearDatabase = 13,
        WriteRegister = 14,
        ReadSystemParameters = 15,
        SetPassword = 18,
        VerifyPassword = 19,
        GetRandomCode = 20,
        SetDeviceAddress = 21,
        ReadInformationPage = 22,
        WriteNotepad = 24,
        ReadNotepad = 25,
        GetValidTemplateCount = 29,
        ReadIndexTable = 31,
        GetEnrollImage = 41,
        Cancel = 48,
        AutoEnroll = 49,
        AutoIdentify = 50,
        Sleep = 51,
        GetChipSerialNumber = 52,
        Handshake = 53,
        CheckSensor = 54,
        ResetSettings = 59,
        ControlLed = 60,
        GetImageInfo = 61,
        SearchCurrentFingerprint = 62,
        /// <summary>
        /// Codes from 224 upward form a separate high range, apart from 1 to 62.
        /// </summary>
        GetKeyPair = 224,
        LockKeyPair = 225,
        GetCiphertext = 226,
        SecurityStoreTemplate = 227,
        SecuritySearch = 228
    }

    /// <summary>
    /// 指纹模块应答确认码。
    /// </summary>
    public enum FingerprintConfirmationCode : byte
    {
        /// <summary>
        /// Zero is Success; members 1 to 53 are consecutive, and Unknown sits apart at 255.
        /// </summary>
        Success = 0,
        PacketReceiveError = 1,
        NoFinger = 2,
        CaptureFailed = 3,
        ImageTooDry = 4,
        ImageTooWet = 5,
        ImageTooMessy = 6,
        FeatureTooFew = 7,
        NotMatched = 8,
        NotFound = 9,
        MergeFailed = 10,
        PageOutOfRange = 11,
        InvalidTemplate = 12,
        UploadFailed = 13,
        CannotReceiveData = 14,
        UploadImageFailed = 15,
        DeleteFailed = 16,
        ClearDatabaseFailed = 17,
        CannotSleep = 18,
        PasswordIncorrect = 19,
        ResetFailed = 20,
        NoValidImage = 21,
        UpgradeFailed = 22,
        ResidualFingerprint = 23,
        FlashError = 24,
        RandomGenerationFailed = 25,
        RegisterInvalid = 26,
        RegisterValueInvalid = 27,
        NotepadPageInvalid = 28,
        PortOperationFailed = 29,
        AutoEnrollFailed = 30,
        DatabaseFull = 31,
        DeviceAddressError = 32,
        PasswordError = 33,
        TemplateNotEmpty = 34,
        TemplateEmpty = 35,
        DatabaseEmpty = 36,
        EnrollCountInvalid = 37,
        Timeout = 38,
        FingerprintAlreadyExists = 39,
        FeatureRelated = 40,
        SensorFailure = 41,
        ModuleInfoNotEmpty = 42,
        ModuleInfoEmpty = 43,
        OtpFailure = 44,
        KeyGenerationFailed = 45,
        KeyNotFound = 46,
        SecurityAlgorithmFailed = 47,
        SecurityResultInvalid = 48,
        FunctionSecurityLevelMismatch = 49,
        KeyLocked = 50,
        ImageAreaTooSmall = 51,
        ImageUnavailable = 52,
        IllegalData = 53,
        Unknown = 255
    }

    /// <summary>
    /// 指纹运行时错误类型。
    /// </summary>
    public enum FingerprintError
    {
        /// <summary>
        /// These runtime errors are numbered separately from the module's confirmation codes, so
        /// FingerprintError.Timeout (9) and FingerprintConfirmationCode.Timeout (38) must not be
        /// compared numerically.
        /// </summary>
        None = 0,
        InvalidArgument = 1,
        NotInitialized = 2,
        InvalidLifecycleState = 3,
        TransportUnavailable = 4,
        PortOpenFailed = 5,
        PortClosed = 6,
        WriteFailed = 7,
        ReadFailed = 8,
        Timeout = 9,
        Cancelled = 10,
        InvalidHeader = 11,
        InvalidAddress = 12,
        InvalidPacketType = 13,
        InvalidPacketLength = 14,
        InvalidChecksum = 15,
        ModuleRejected = 16,
        PasswordVerificationFailed = 17,
        SensorFailure = 18,
        DatabaseFull = 19,
        TemplateNotFound = 20,
        FingerprintNotMatched = 21,
        FingerprintAlreadyExists = 22,
        UnsupportedSecurityLevel = 23,
        UnsupportedPlatform = 24,
        ProtocolError = 26,
        ProtocolDesynchronized = 27,
        Unknown = 28
    }

    /// <summary>
    /// 指纹运行时日志级别。
    /// </summary>
    public enum FingerprintLogLevel
    {
        /// <summary>
        /// Ordered from quietest to most verbose, so a numeric comparison against a configured
        /// level can act as a threshold.
        /// </summary>
        None = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Trace = 5
    }

    /// <summary>
    /// 手指检测监视器状态。
    /// </summary>
    public enum FingerprintMonitorState
    {
        /// <summary>
        /// Stopped is zero, so a default-initialized value reads as Stopped.
        /// </summary>
        Stopped = 0,
        Detecting = 1,
        Stopping = 2,
        Faulted = 3
    }

    /// <summary>
    /// 协议数据包类型。
    /// </summary>
    public enum FingerprintPacketType : byte
    {
        /// <summary>
        /// Byte-sized like FingerprintCommand, so each value fits in one packet byte.
        /// </summary>
        Command = 1,
        Data = 2,
        Acknowledge = 7,
        EndData = 8
    }
}
