/// <summary>
/// 指纹模块通信协议常量。
/// </summary>
internal static class ProtocolConstants
{
    public const byte HeaderHigh = 0xEF;
    public const byte HeaderLow = 0x01;
    /// <summary>
    /// All 32 address bits are set; DefaultPassword is zero.
    /// </summary>
    public const uint DefaultDeviceAddress = 0xFFFFFFFF;
    public const uint DefaultPassword = 0;
    public const ushort MinimumPacketLength = 3;
    /// <summary>
    /// Fits the ushort length type, as MinimumPacketLength does.
    /// </summary>
    public const ushort DefaultMaximumPacketLength = 4096;
    public const byte PowerOnSignal = 0x55;
    public const int FixedPrefixLength = 9;
}
