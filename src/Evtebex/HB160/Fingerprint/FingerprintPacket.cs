/*
 * Holds one parsed module packet as an immutable value. The constructor copies the payload and raw
 * bytes and, for acknowledge packets, splits the first payload byte off as the confirmation code
 * and keeps the rest as parameters. Array properties return fresh copies on every read.
 */
using System;

namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintPacket
    {
        private readonly byte[] m_payload;
        private readonly byte[] m_parameters;
        private readonly byte[] m_rawData;

        internal FingerprintPacket(
            uint deviceAddress,
            FingerprintPacketType packetType,
            ushort packetLength,
            byte[] payload,
            ushort checksum,
            bool isChecksumValid,
            byte[] rawData)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (rawData == null) throw new ArgumentNullException(nameof(rawData));

            DeviceAddress = deviceAddress;
            PacketType = packetType;
            PacketLength = packetLength;
            Checksum = checksum;
            IsChecksumValid = isChecksumValid;
            m_payload = (byte[])payload.Clone();
            m_rawData = (byte[])rawData.Clone();

            // An acknowledge packet with an empty payload falls to the else branch and is reported
            // as Unknown.
            if (packetType == FingerprintPacketType.Acknowledge && payload.Length > 0)
            {
                RawConfirmationCode = payload[0];
                // Undefined bytes become 0xFF in ConfirmationCode, while RawConfirmationCode still
                // holds the received byte.
                var code = Enum.IsDefined(typeof(FingerprintConfirmationCode), payload[0])
                    ? payload[0]
                    : (byte)0xFF;
                ConfirmationCode = (FingerprintConfirmationCode)code;
                m_parameters = new byte[payload.Length - 1];
                Array.Copy(payload, 1, m_parameters, 0, m_parameters.Length);
            }
            else
            {
                RawConfirmationCode = 0xFF;
                ConfirmationCode = FingerprintConfirmationCode.Unknown;
                // Non-acknowledge packets expose the whole payload as parameters.
                m_parameters = (byte[])payload.Clone();
            }
        }

        public uint DeviceAddress { get; }
        public FingerprintPacketType PacketType { get; }
        public ushort PacketLength { get; }
        /// <summary>
        /// Each read allocates a new copy, so callers cannot alter the packet; cache the result in
        /// loops.
        /// </summary>
        public byte[] Payload => (byte[])m_payload.Clone();
        public ushort Checksum { get; }
        public bool IsChecksumValid { get; }
        public FingerprintConfirmationCode ConfirmationCode { get; }
        public byte RawConfirmationCode { get; }
        public byte[] Parameters => (byte[])m_parameters.Clone();
        public byte[] RawData => (byte[])m_rawData.Clone();
    }
}
