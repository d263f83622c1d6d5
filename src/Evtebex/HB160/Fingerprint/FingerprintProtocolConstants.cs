/*
 * Holds fixed values for the sensor's packet format: the two header bytes, the default address and
 * password, packet length limits, a power-on signal byte and a prefix length.
 */
namespace Evtebex.HB160.Fingerprint
{
    internal static class FingerprintProtocolConstants
    {
        public const byte HeaderHigh = 0xEF;
        public const byte HeaderLow = 0x01;
        public const uint DefaultDeviceAddress = 0xFFFFFFFF;
        public const uint DefaultPassword = 0x00000000;
        public const ushort MinimumPacketLength = 3;
        public const ushort DefaultMaximumPacketLength = 4096;
        public const byte PowerOnSignal = 0x55;
        public const int FixedPrefixLength = 9;
    }
}
