/*
 * Maps a raw confirmation byte to its enum value. Any byte the enum does not define becomes 0xFF.
 */
using System;
using Evtebex.HB160.Fingerprint;

internal static class ConfirmationCodeConverter
{
    internal static FingerprintConfirmationCode ToConfirmationCode(byte rawConfirmationCode)
    {
        byte value = Enum.IsDefined(typeof(FingerprintConfirmationCode), rawConfirmationCode)
            ? rawConfirmationCode
            : (byte)0xFF;
        return (FingerprintConfirmationCode)value;
    }
}
