/*
 * Reassembles a byte stream into complete protocol packets. Append adds incoming bytes to a
 * growing buffer and re-parses it. Finished packets wait in a queue for TryReadPacket, and bad
 * frames are reported through ProtocolError. A frame is the header bytes 0xEF 0x01, a four-byte
 * big-endian address, a type byte and a two-byte big-endian length, followed by that many bytes:
 * the data and then a two-byte checksum. Bytes outside any frame are discarded, and each 0x55
 * among them raises PowerOnSignalReceived. All events fire synchronously on the thread that calls
 * Append.
 */
using System;
using System.Collections.Generic;
using Evtebex.HB160.Fingerprint;

internal sealed class PacketFramer
{
    private readonly ushort maximumPacketLength;
    private readonly List<byte> buffer = new List<byte>();
    private readonly Queue<FingerprintPacket> packets = new Queue<FingerprintPacket>();

    /// <summary>
    /// The declared length covers the data plus the two checksum bytes, so a limit below 3 could
    /// not admit even one data byte. Lengths above the limit are rejected rather than waited for.
    /// </summary>
    public PacketFramer(ushort maximumPacketLength = ProtocolConstants.DefaultMaximumPacketLength)
    {
        if (maximumPacketLength < ProtocolConstants.MinimumPacketLength)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumPacketLength), maximumPacketLength, "最大包长度不得小于协议最小长度。");
        }

        this.maximumPacketLength = maximumPacketLength;
    }

    public event Action PowerOnSignalReceived;
    public event Action<ProtocolErrorInfo> ProtocolError;

    /// <summary>
    /// One call may complete zero, one or several packets. Leftover partial bytes stay buffered for
    /// the next call.
    /// </summary>
    public void Append(ReadOnlySpan<byte> data)
    {
        for (int index = 0; index < data.Length; index++)
        {
            buffer.Add(data[index]);
        }

        Parse();
    }

    public bool TryReadPacket(out FingerprintPacket packet)
    {
        if (packets.Count == 0)
        {
            packet = null;
            return false;
        }

        packet = packets.Dequeue();
        return true;
    }

    /// <summary>
    /// Drops both partial input and undelivered packets without raising any event.
    /// </summary>
    public void Reset()
    {
        buffer.Clear();
        packets.Clear();
    }

    private void Parse()
    {
        // Each pass either consumes bytes or returns to wait for more input, so the loop always
        // ends.
        while (buffer.Count > 0)
        {
            int headerIndex = FindHeaderIndex();
            if (headerIndex < 0)
            {
                // With no header present, the last byte is kept if it is 0xEF, because it may be
                // the first half of a header split across two Append calls. Everything else is
                // discarded.
                int removeCount = buffer[buffer.Count - 1] == ProtocolConstants.HeaderHigh ? 1 : 0;
                ConsumePowerSignals(buffer.Count - removeCount);
                return;
            }

            if (headerIndex > 0)
            {
                // Junk ahead of the header is discarded first, then the loop retries with the
                // header at index 0.
                ConsumePowerSignals(headerIndex);
                continue;
            }

            // Nine bytes are needed before the length field can be read.
            if (buffer.Count < ProtocolConstants.FixedPrefixLength)
            {
                return;
            }

            // Example: length bytes 0x00 0x03 give 3, so the frame totals 12 bytes and carries 1
            // data byte.
            ushort declaredPacketLength = (ushort)((buffer[7] << 8) | buffer[8]);
            if (declaredPacketLength < ProtocolConstants.MinimumPacketLength || declaredPacketLength > maximumPacketLength)
            {
                RaiseError(new ProtocolErrorInfo(
                    FingerprintError.InvalidPacketLength,
                    $"协议包长度 {declaredPacketLength} 超出允许范围。",
                    declaredPacketLength,
                    SnapshotBuffer(ProtocolConstants.FixedPrefixLength)));
                // Only the first byte is removed, not the whole claimed frame, so the next search
                // can resynchronise on a real header inside the rejected region.
                buffer.RemoveAt(0);
                continue;
            }

            int totalLength = ProtocolConstants.FixedPrefixLength + declaredPacketLength;
            if (buffer.Count < totalLength)
            {
                return;
            }

            byte[] rawPacket = new byte[totalLength];
            buffer.CopyTo(0, rawPacket, 0, totalLength);

            byte typeValue = rawPacket[6];
            // Accepts type bytes 0x01, 0x02, 0x07 and 0x08 only. Any other value is treated as a
            // false header and skipped one byte at a time.
            if (!IsKnownPacketType(typeValue))
            {
                RaiseError(new ProtocolErrorInfo(
                    FingerprintError.InvalidPacketType,
                    $"未知协议包类型 0x{typeValue:X2}。",
                    declaredPacketLength,
                    rawPacket));
                buffer.RemoveAt(0);
                continue;
            }

            if (!PacketChecksum.Validate(rawPacket))
            {
                RaiseError(new ProtocolErrorInfo(
                    FingerprintError.InvalidChecksum,
                    "协议包校验和无效。",
                    declaredPacketLength,
                    rawPacket));
                buffer.RemoveAt(0);
                continue;
            }

            // The data excludes the two trailing checksum bytes. The checksum is read separately
            // from the last two bytes of the frame.
            int dataLength = declaredPacketLength - 2;
            byte[] data = new byte[dataLength];
            Array.Copy(rawPacket, ProtocolConstants.FixedPrefixLength, data, 0, dataLength);

            FingerprintPacket packet = new FingerprintPacket(
                BigEndianConverter.ReadUInt32BigEndian(rawPacket.AsSpan(2, 4)),
                (FingerprintPacketType)rawPacket[6],
                declaredPacketLength,
                data,
                BigEndianConverter.ReadUInt16BigEndian(rawPacket.AsSpan(rawPacket.Length - 2, 2)),
                true,
                rawPacket);

            packets.Enqueue(packet);
            buffer.RemoveRange(0, totalLength);
        }
    }

    private int FindHeaderIndex()
    {
        // Stops one short of the end so the second header byte can always be read.
        for (int index = 0; index < buffer.Count - 1; index++)
        {
            if (buffer[index] == ProtocolConstants.HeaderHigh &&
                buffer[index + 1] == ProtocolConstants.HeaderLow)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// count is the number of leading bytes to drop. Zero leaves the buffer untouched and raises
    /// nothing.
    /// </summary>
    private void ConsumePowerSignals(int count)
    {
        for (int index = 0; index < count; index++)
        {
            if (buffer[index] == ProtocolConstants.PowerOnSignal)
            {
                PowerOnSignalReceived?.Invoke();
            }
        }

        if (count > 0)
        {
            buffer.RemoveRange(0, count);
        }
    }

    private void RaiseError(ProtocolErrorInfo error)
    {
        ProtocolError?.Invoke(error);
    }

    /// <summary>
    /// Copies at most count bytes, or fewer if the buffer is shorter.
    /// </summary>
    private byte[] SnapshotBuffer(int count)
    {
        int length = Math.Min(count, buffer.Count);
        byte[] snapshot = new byte[length];
        buffer.CopyTo(0, snapshot, 0, length);
        return snapshot;
    }

    private static bool IsKnownPacketType(byte typeValue)
    {
        switch (typeValue)
        {
            case (byte)FingerprintPacketType.Command:
            case (byte)FingerprintPacketType.Data:
            case (byte)FingerprintPacketType.Acknowledge:
                return true;
            default:
                return typeValue == (byte)FingerprintPacketType.EndData;
        }
    }
}
