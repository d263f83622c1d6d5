/*
 * Builds outgoing module packets: a command becomes a payload of the command byte plus its
 * parameters, data packets pass their bytes through, and BuildPacket frames either with the fixed
 * start bytes, address, type, length and checksum.
 */
using System;
using Evtebex.HB160.Fingerprint;

internal static class PacketBuilder
{
    public static byte[] BuildCommand(uint deviceAddress, FingerprintCommand command, ReadOnlySpan<byte> parameters)
    {
        var payload = new byte[checked(parameters.Length + 1)];
        payload[0] = (byte)command;
        parameters.CopyTo(payload.AsSpan(1));
        return BuildPacket(deviceAddress, FingerprintPacketType.Command, payload);
    }

    public static byte[] BuildDataPacket(uint deviceAddress, FingerprintPacketType packetType, ReadOnlySpan<byte> data)
    {
        if (packetType != FingerprintPacketType.Data && packetType != FingerprintPacketType.EndData)
        {
            throw new ArgumentOutOfRangeException(nameof(packetType), packetType, "数据包类型只能是 Data 或 EndData。");
        }

        return BuildPacket(deviceAddress, packetType, data);
    }

    private static byte[] BuildPacket(uint deviceAddress, FingerprintPacketType packetType, ReadOnlySpan<byte> payload)
    {
        // The length counts the payload plus the two checksum bytes and must stay within 3 to
        // 4096; for example, a command with two parameter bytes has a 3-byte payload, a length of
        // 5 and a 14-byte packet.
        var packetLength = checked(payload.Length + 2);
        if (packetLength < ProtocolConstants.MinimumPacketLength || packetLength > ProtocolConstants.DefaultMaximumPacketLength)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), payload.Length, "协议包长度超出允许范围。");
        }

        var packet = new byte[ProtocolConstants.FixedPrefixLength + packetLength];
        packet[0] = ProtocolConstants.HeaderHigh;
        packet[1] = ProtocolConstants.HeaderLow;
        BigEndianConverter.WriteUInt32BigEndian(packet.AsSpan(2, 4), deviceAddress);
        packet[6] = (byte)packetType;
        BigEndianConverter.WriteUInt16BigEndian(packet.AsSpan(7, 2), (ushort)packetLength);
        payload.CopyTo(packet.AsSpan(ProtocolConstants.FixedPrefixLength));

        // The checksum covers the type byte, both length bytes and the payload, the same range
        // PacketChecksum.Validate recomputes.
        var checksum = PacketChecksum.Calculate(packet.AsSpan(6, packetLength + 1));
        BigEndianConverter.WriteUInt16BigEndian(packet.AsSpan(packet.Length - 2, 2), checksum);
        return packet;
    }
}
