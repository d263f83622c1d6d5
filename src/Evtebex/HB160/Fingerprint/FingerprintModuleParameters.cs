/*
 * Decodes the module's system-parameter payload into read-only values. Parse reads fixed
 * big-endian fields from the first 16 bytes. It turns the packet-size code into a byte count and
 * the baud multiplier into a baud rate. The constructor is private, so Parse is the only way to
 * obtain an instance.
 */
using System;

namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintModuleParameters
    {
        private FingerprintModuleParameters(
            ushort enrollTimes,
            ushort templateSize,
            ushort databaseSize,
            ushort scoreLevel,
            uint deviceAddress,
            ushort packetSizeCode,
            int packetSizeBytes,
            ushort baudRateMultiplier,
            int baudRate)
        {
            EnrollTimes = enrollTimes;
            TemplateSize = templateSize;
            DatabaseSize = databaseSize;
            ScoreLevel = scoreLevel;
            DeviceAddress = deviceAddress;
            PacketSizeCode = packetSizeCode;
            PacketSizeBytes = packetSizeBytes;
            BaudRateMultiplier = baudRateMultiplier;
            BaudRate = baudRate;
        }

        public ushort EnrollTimes { get; }
        public ushort TemplateSize { get; }
        public ushort DatabaseSize { get; }
        public ushort ScoreLevel { get; }
        public uint DeviceAddress { get; }
        public ushort PacketSizeCode { get; }
        public int PacketSizeBytes { get; }
        public ushort BaudRateMultiplier { get; }
        public int BaudRate { get; }

        internal static FingerprintModuleParameters Parse(ReadOnlySpan<byte> data)
        {
            // Bytes beyond the first 16 are ignored.
            if (data.Length < 16)
            {
                throw new ArgumentException("系统参数载荷至少需要 16 字节。", nameof(data));
            }

            // Layout: enroll times at offset 0, template size at 2, database size at 4, score
            // level at 6, a four-byte address at 8, packet-size code at 12 and baud multiplier at
            // 14, all big-endian.
            ushort packetSizeCode = BigEndianConverter.ReadUInt16BigEndian(data.Slice(12, 2));
            int packetSizeBytes;
            // Codes 0 to 3 double from 32 bytes, so code 2 gives 128. Any other code throws rather
            // than producing a partial object.
            switch (packetSizeCode)
            {
                case 0:
                    packetSizeBytes = 32;
                    break;
                case 1:
                    packetSizeBytes = 64;
                    break;
                case 2:
                    packetSizeBytes = 128;
                    break;
                case 3:
                    packetSizeBytes = 256;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(data), packetSizeCode, "未知的数据包大小代码。");
            }

            // Example: a multiplier of 6 gives 6 × 9600 = 57600 baud.
            ushort baudMultiplier = BigEndianConverter.ReadUInt16BigEndian(data.Slice(14, 2));
            return new FingerprintModuleParameters(
                BigEndianConverter.ReadUInt16BigEndian(data.Slice(0, 2)),
                BigEndianConverter.ReadUInt16BigEndian(data.Slice(2, 2)),
                BigEndianConverter.ReadUInt16BigEndian(data.Slice(4, 2)),
                BigEndianConverter.ReadUInt16BigEndian(data.Slice(6, 2)),
                BigEndianConverter.ReadUInt32BigEndian(data.Slice(8, 4)),
                packetSizeCode,
                packetSizeBytes,
                baudMultiplier,
                checked(baudMultiplier * 9600));
        }
    }
}
