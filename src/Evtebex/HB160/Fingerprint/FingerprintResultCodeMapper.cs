/*
 * Converts a raw confirmation byte to FingerprintConfirmationCode and maps any value the enum does
 * not define to Unknown.
 */
using System;

namespace Evtebex.HB160.Fingerprint
{
    internal static class FingerprintResultCodeMapper
    {
        internal static FingerprintConfirmationCode Map(byte rawConfirmationCode)
        {
            return Enum.IsDefined(typeof(FingerprintConfirmationCode), rawConfirmationCode)
                ? (FingerprintConfirmationCode)rawConfirmationCode
                : FingerprintConfirmationCode.Unknown;
        }
    }
}
