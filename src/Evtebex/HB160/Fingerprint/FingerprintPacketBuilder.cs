/*
 * Assembles outgoing frames from the header bytes 0xEF 0x01, the 4-byte big-endian device address,
 * the packet type, a 2-byte declared length, the payload and the checksum. Command frames put the
 * command byte in front of its parameters. Data frames accept only the Data or EndData type.
 */
using System;

namespace Evtebex.HB160.Fingerprint
{
    internal static class FingerprintPacketBuilder
    {
        public static byte[] BuildCommand(uint deviceAddress, FingerprintCommand command, ReadOnlySpan<byte> parameters)
        {
            // checked makes an oversized parameter span throw OverflowException instead of
            // wrapping.
            byte[] payload = new byte[checked(parameters.Length + 1)];
            payload[0] = (byte)command;
            parameters.CopyTo(payload.AsSpan(1));

            return Build(deviceAddress, FingerprintPacketType.Command, payload);
        }

        public static byte[] BuildDataPacket(uint deviceAddress, FingerprintPacketType packetType, ReadOnlySpan<byte> data)
        {
            if (packetType != FingerprintPacketType.Data && packetType != FingerprintPacketType.EndData)
            {
                throw new ArgumentOutOfRangeException(nameof(packetType), packetType, "数据包类型只能是 Data 或 EndData。");
            }

            return Build(deviceAddress, packetType, data);
        }

        private static byte[] Build(uint deviceAddress, FingerprintPacketType packetType, ReadOnlySpan<byte> payload)
        {
            // The declared length is the payload plus 2 checksum bytes and is limited to 3..4096,
            // so the payload must hold 1 to 4094 bytes and an empty data packet throws. For
            // example, a command with four parameter bytes has a 5-byte payload, a declared length
            // of 7 and a 16-byte frame.
            int declaredLength = checked(payload.Length + 2);
            if (declaredLength < FingerprintProtocolConstants.MinimumPacketLength ||
                declaredLength > FingerprintProtocolConstants.DefaultMaximumPacketLength)
            {
                throw new ArgumentOutOfRangeException(nameof(payload), payload.Length, "协议包长度超出允许范围。");
            }

            byte[] packet = new byte[FingerprintProtocolConstants.FixedPrefixLength + declaredLength];
            packet[0] = FingerprintProtocolConstants.HeaderHigh;
            packet[1] = FingerprintProtocolConstants.HeaderLow;
            FingerprintEndian.WriteUInt32BigEndian(packet.AsSpan(2, 4), deviceAddress);
            packet[6] = (byte)packetType;
            FingerprintEndian.WriteUInt16BigEndian(packet.AsSpan(7, 2), (ushort)declaredLength);
            payload.CopyTo(packet.AsSpan(FingerprintProtocolConstants.FixedPrefixLength));

            // The checksum is written last, over the type, length and payload already in place.
            ushort checksum = FingerprintChecksum.Calculate(packet.AsSpan(6, declaredLength + 1));
            FingerprintEndian.WriteUInt16BigEndian(packet.AsSpan(packet.Length - 2, 2), checksum);

            return packet;
        }
    }
}
