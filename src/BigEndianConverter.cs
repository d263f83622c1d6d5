/*
 * Reads and writes 16-bit and 32-bit unsigned integers in big-endian byte order on spans, as the
 * packet header and checksum use. Each method throws ArgumentException when the span is too short
 * and ignores any bytes past the ones it needs.
 */
using System;

internal static class BigEndianConverter
{
    public static ushort ReadUInt16BigEndian(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2) throw new ArgumentException("至少需要 2 字节。", nameof(data));
        // For example, the bytes 0x01 0x02 read as 0x0102, which is 258.
        return (ushort)((data[0] << 8) | data[1]);
    }

    public static uint ReadUInt32BigEndian(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4) throw new ArgumentException("至少需要 4 字节。", nameof(data));
        return ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | data[3];
    }

    public static void WriteUInt16BigEndian(Span<byte> destination, ushort value)
    {
        if (destination.Length < 2) throw new ArgumentException("至少需要 2 字节。", nameof(destination));
        destination[0] = (byte)(value >> 8);
        destination[1] = (byte)value;
    }

    public static void WriteUInt32BigEndian(Span<byte> destination, uint value)
    {
        if (destination.Length < 4) throw new ArgumentException("至少需要 4 字节。", nameof(destination));
        destination[0] = (byte)(value >> 24);
        destination[1] = (byte)(value >> 16);
        destination[2] = (byte)(value >> 8);
        destination[3] = (byte)value;
    }
}
