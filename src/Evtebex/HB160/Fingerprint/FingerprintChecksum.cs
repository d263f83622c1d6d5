/*
 * Computes and checks the 16-bit additive checksum that ends every framed packet.
 */
using System;

namespace Evtebex.HB160.Fingerprint
{
    internal static class FingerprintChecksum
    {
        /// <summary>
        /// 计算 HB160 协议校验和。计算范围是包类型标志（第 7 字节）起，到数据末尾止。
        /// 本方法不包含数据包头、设备地址和校验字。
        /// </summary>
        public static ushort Calculate(ReadOnlySpan<byte> data)
        {
            // The sum is kept in 32 bits and only the low 16 are returned; e.g. bytes 0x01, 0x00,
            // 0x03, 0x01 give 0x0005, and a total of 0x10002 becomes 0x0002.
            uint checksum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                checksum += data[i];
            }

            return (ushort)checksum;
        }

        /// <summary>
        /// 验证完整数据包的协议头、长度和校验字。
        /// </summary>
        public static bool Validate(ReadOnlySpan<byte> packet)
        {
            // Twelve bytes is the smallest frame: 9 bytes of header, address, type and length,
            // plus a declared length of at least 3.
            if (packet.Length < 12)
            {
                return false;
            }

            if (packet[0] != FingerprintProtocolConstants.HeaderHigh || packet[1] != FingerprintProtocolConstants.HeaderLow)
            {
                return false;
            }

            ushort declaredPacketLength = FingerprintEndian.ReadUInt16BigEndian(packet.Slice(7, 2));
            // The declared length counts the payload plus the 2-byte checksum, so the whole frame
            // is exactly 9 bytes longer.
            if (declaredPacketLength < FingerprintProtocolConstants.MinimumPacketLength ||
                packet.Length != FingerprintProtocolConstants.FixedPrefixLength + declaredPacketLength)
            {
                return false;
            }

            ushort expected = FingerprintEndian.ReadUInt16BigEndian(packet.Slice(packet.Length - 2, 2));
            // declaredLength + 1 bytes from index 6 cover the type byte, both length bytes and the
            // payload, and stop before the checksum.
            ushort calculated = Calculate(packet.Slice(6, declaredPacketLength + 1));
            return calculated == expected;
        }
    }
}
