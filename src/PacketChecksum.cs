/*
 * Computes the module's 16-bit additive checksum and validates whole received packets by checking
 * the two fixed start bytes, the declared length against the buffer size, and the trailing
 * checksum.
 */
using System;

internal static class PacketChecksum
{
    /// <summary>
    /// 计算数据区域的 16 位求和校验。资料要求从包类型开始到校验位前的数据参与计算。
    /// </summary>
    public static ushort Calculate(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        for (var i = 0; i < data.Length; i++) sum += data[i];
        return (ushort)sum;
    }

    public static bool Validate(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 12) return false;
        if (packet[0] != ProtocolConstants.HeaderHigh ||
            packet[1] != ProtocolConstants.HeaderLow) return false;

        var payloadLength = BigEndianConverter.ReadUInt16BigEndian(packet.Slice(7, 2));
        // The declared length covers the payload plus the two checksum bytes, so the 12-byte
        // minimum is 9 header bytes plus a length of 3.
        if (payloadLength < ProtocolConstants.MinimumPacketLength ||
            packet.Length != ProtocolConstants.FixedPrefixLength + payloadLength) return false;

        var expected = Calculate(packet.Slice(6, 1 + payloadLength));
        var actual = BigEndianConverter.ReadUInt16BigEndian(packet.Slice(packet.Length - 2, 2));
        return expected == actual;
    }
}
