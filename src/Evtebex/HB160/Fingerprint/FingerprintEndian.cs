/*
 * Reads and writes 16- and 32-bit unsigned integers most significant byte first, the order used
 * for addresses, lengths and checksums in the packets. Only the first 2 or 4 bytes of a span are
 * used, and shorter spans throw ArgumentException.
 */
using System;

namespace Evtebex.HB160.Fingerprint
{
    internal static class FingerprintEndian
    {
        public static ushort ReadUInt16BigEndian(ReadOnlySpan<byte> data)
        {
            if (data.Length < 2)
            {
                throw new ArgumentException("至少需要 2 字节。", nameof(data));
            }

            // For example, bytes 0x12 and 0x34 give 0x1234.
            return (ushort)((data[0] << 8) | data[1]);
        }

        public static uint ReadUInt32BigEndian(ReadOnlySpan<byte> data)
        {
            if (data.Length < 4)
            {
                throw new ArgumentException("至少需要 4 字节。", nameof(data));
            }

            return ((uint)data[0] << 24)
                | ((uint)data[1] << 16)
                | ((uint)data[2] << 8)
                | data[3];
        }

        public static void WriteUInt16BigEndian(Span<byte> destination, ushort value)
        {
            if (destination.Length < 2)
            {
                throw new ArgumentException("至少需要 2 字节。", nameof(destination));
            }

            // Writing 0x1234 stores 0x12 and then 0x34; each cast keeps only the low 8 bits of its
            // shift.
            destination[0] = (byte)(value >> 8);
            destination[1] = (byte)value;
        }

        public static void WriteUInt32BigEndian(Span<byte> destination, uint value)
        {
            if (destination.Length < 4)
            {
                throw new ArgumentException("至少需要 4 字节。", nameof(destination));
            }

            destination[0] = (byte)(value >> 24);
            destination[1] = (byte)(value >> 16);
            destination[2] = (byte)(value >> 8);
            destination[3] = (byte)value;
        }
    }
}
