/*
 * Describes one framing error for ProtocolError subscribers: the kind of error, the message, the
 * declared length and the raw bytes involved.
 */
using System;
using Evtebex.HB160.Fingerprint;

internal sealed class ProtocolErrorInfo
{
    private readonly byte[] rawData;

    public ProtocolErrorInfo(
        FingerprintError error,
        string message,
        ushort declaredPacketLength,
        byte[] rawData)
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
        // The bytes are copied here and again on each RawData read, so no holder of an array can
        // change the stored copy.
        this.rawData = (byte[])rawData.Clone();
    }

    public FingerprintError Error { get; }
    public string Message { get; }
    public ushort DeclaredPacketLength { get; }
    public byte[] RawData => (byte[])rawData.Clone();
}
