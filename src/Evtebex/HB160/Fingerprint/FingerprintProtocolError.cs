/*
 * Immutable report of a rejected frame: the error kind, a message, the length the frame declared
 * and a private copy of its bytes.
 */
using System;

namespace Evtebex.HB160.Fingerprint
{
    internal sealed class FingerprintProtocolError
    {
        private readonly byte[] m_RawData;

        public FingerprintProtocolError(FingerprintError error, string message, ushort declaredPacketLength, byte[] rawData)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            if (rawData == null)
            {
                throw new ArgumentNullException(nameof(rawData));
            }

            Error = error;
            Message = message;
            DeclaredPacketLength = declaredPacketLength;
            // The bytes are cloned on the way in and again on every RawData read, so no caller can
            // alter the stored copy.
            m_RawData = (byte[])rawData.Clone();
        }

        public FingerprintError Error { get; }
        public string Message { get; }
        public ushort DeclaredPacketLength { get; }
        public byte[] RawData => (byte[])m_RawData.Clone();
    }
}
