/*
 * Turns a raw serial byte stream into validated packets. Append adds bytes to an internal buffer
 * and reparses it at once. Complete frames go to a queue that TryReadPacket drains. Bytes outside
 * frames are discarded, and each 0x55 among them raises PowerOnSignalReceived; rejected frames
 * raise ProtocolError. Both events fire synchronously inside Append. The buffer and queue have no
 * locking, so Append, TryReadPacket and Reset must not run concurrently.
 */
using System;
using System.Collections.Generic;

namespace Evtebex.HB160.Fingerprint
{
    internal sealed class FingerprintPacketParser
    {
        /// <summary>
        /// Upper bound on the declared length field; a frame claiming more is treated as corrupt
        /// instead of being waited for.
        /// </summary>
        private readonly ushort m_MaximumPacketLength;
        private readonly List<byte> m_Buffer = new List<byte>();
        private readonly Queue<FingerprintPacket> m_Packets = new Queue<FingerprintPacket>();

        /// <summary>
        /// The default of 4096 matches the builder's limit; values below 3 are rejected because no
        /// frame can declare less.
        /// </summary>
        public FingerprintPacketParser(ushort maximumPacketLength = FingerprintProtocolConstants.DefaultMaximumPacketLength)
        {
            if (maximumPacketLength < FingerprintProtocolConstants.MinimumPacketLength)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumPacketLength), maximumPacketLength, "最大包长度不得小于协议最小长度。");
            }

            m_MaximumPacketLength = maximumPacketLength;
        }

        public event Action PowerOnSignalReceived;
        public event Action<FingerprintProtocolError> ProtocolError;

        public void Append(ReadOnlySpan<byte> data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                m_Buffer.Add(data[i]);
            }

            ProcessBuffer();
        }

        public bool TryReadPacket(out FingerprintPacket packet)
        {
            if (m_Packets.Count == 0)
            {
                packet = null;
                return false;
            }

            packet = m_Packets.Dequeue();
            return true;
        }

        public void Reset()
        {
            m_Buffer.Clear();
            m_Packets.Clear();
        }

        private void ProcessBuffer()
        {
            // Each pass either consumes bytes or returns to wait for more input, so the loop
            // always ends.
            while (m_Buffer.Count > 0)
            {
                int headerIndex = FindHeader();
                if (headerIndex < 0)
                {
                    // 保留最后一个 0xEF，以便与下一次接收到的 0x01 组成包头。
                    int preservedTail = m_Buffer[m_Buffer.Count - 1] == FingerprintProtocolConstants.HeaderHigh ? 1 : 0;
                    ProcessNoise(m_Buffer.Count - preservedTail);
                    return;
                }

                // Junk before a header goes through noise handling, and then the loop retries with
                // the header at index 0; e.g. 55 EF 01 ... raises PowerOnSignalReceived and drops
                // the 0x55.
                if (headerIndex > 0)
                {
                    ProcessNoise(headerIndex);
                    continue;
                }

                // Nine bytes are needed before the length field at indices 7 and 8 can be read.
                if (m_Buffer.Count < FingerprintProtocolConstants.FixedPrefixLength)
                {
                    return;
                }

                ushort packetLength = (ushort)((m_Buffer[7] << 8) | m_Buffer[8]);
                if (packetLength < FingerprintProtocolConstants.MinimumPacketLength || packetLength > m_MaximumPacketLength)
                {
                    ReportProtocolError(new FingerprintProtocolError(FingerprintError.InvalidPacketLength, $"协议包长度 {packetLength} 超出允许范围。", packetLength, CopyCandidate(FingerprintProtocolConstants.FixedPrefixLength)));
                    // Only one byte is dropped, not the whole claimed frame, so the search can
                    // resync on a real header that starts inside the bad bytes.
                    m_Buffer.RemoveAt(0);
                    continue;
                }

                // For example, a declared length of 3 needs 12 buffered bytes before the frame can
                // be checked.
                int totalLength = FingerprintProtocolConstants.FixedPrefixLength + packetLength;
                if (m_Buffer.Count < totalLength)
                {
                    return;
                }

                byte[] packetBytes = new byte[totalLength];
                m_Buffer.CopyTo(0, packetBytes, 0, totalLength);

                if (!IsKnownPacketType(packetBytes[6]))
                {
                    ReportProtocolError(new FingerprintProtocolError(FingerprintError.InvalidPacketType, $"未知协议包类型 0x{packetBytes[6]:X2}。", packetLength, packetBytes));
                    m_Buffer.RemoveAt(0);
                    continue;
                }

                // Validate also rechecks the header and length, which already hold here, so a
                // failure at this point means a bad checksum.
                if (!FingerprintChecksum.Validate(packetBytes))
                {
                    ReportProtocolError(new FingerprintProtocolError(FingerprintError.InvalidChecksum, "协议包校验和无效。", packetLength, packetBytes));
                    m_Buffer.RemoveAt(0);
                    continue;
                }

                // The parameters are the payload only: everything between the length field and the
                // checksum.
                int parameterLength = packetLength - 2;
                byte[] parameters = new byte[parameterLength];
                Array.Copy(packetBytes, FingerprintProtocolConstants.FixedPrefixLength, parameters, 0, parameterLength);
                var packet = new FingerprintPacket(
                    FingerprintEndian.ReadUInt32BigEndian(packetBytes.AsSpan(2, 4)),
                    (FingerprintPacketType)packetBytes[6],
                    packetLength,
                    parameters,
                    FingerprintEndian.ReadUInt16BigEndian(packetBytes.AsSpan(packetBytes.Length - 2, 2)),
                    true,
                    packetBytes);

                m_Packets.Enqueue(packet);
                m_Buffer.RemoveRange(0, totalLength);
            }
        }

        private int FindHeader()
        {
            // The scan stops one byte short of the end so the pair test never reads past the
            // buffer; a lone trailing 0xEF is not a match.
            for (int i = 0; i < m_Buffer.Count - 1; i++)
            {
                if (m_Buffer[i] == FingerprintProtocolConstants.HeaderHigh && m_Buffer[i + 1] == FingerprintProtocolConstants.HeaderLow)
                {
                    return i;
                }
            }

            return -1;
        }

        private void ProcessNoise(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (m_Buffer[i] == FingerprintProtocolConstants.PowerOnSignal)
                {
                    PowerOnSignalReceived?.Invoke();
                }
            }

            if (count > 0)
            {
                m_Buffer.RemoveRange(0, count);
            }
        }

        private void ReportProtocolError(FingerprintProtocolError error)
        {
            ProtocolError?.Invoke(error);
        }

        /// <summary>
        /// Copies at most the first maximumLength buffered bytes for an error report; the
        /// length-error path passes 9, which is the header portion.
        /// </summary>
        private byte[] CopyCandidate(int maximumLength)
        {
            int length = Math.Min(maximumLength, m_Buffer.Count);
            byte[] candidate = new byte[length];
            m_Buffer.CopyTo(0, candidate, 0, length);
            return candidate;
        }

        private static bool IsKnownPacketType(byte value)
        {
            return value == (byte)FingerprintPacketType.Command
                || value == (byte)FingerprintPacketType.Data
                || value == (byte)FingerprintPacketType.Acknowledge
                || value == (byte)FingerprintPacketType.EndData;
        }
    }
}
