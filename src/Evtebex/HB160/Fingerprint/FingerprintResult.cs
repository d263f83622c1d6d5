/*
 * Immutable outcome of an operation that returns no data: a success flag, library error, raw and
 * mapped confirmation codes, a message and an optional exception. Instances come only from the
 * static factories.
 */
namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintResult
    {
        /// <summary>
        /// ConfirmationCode is derived from the raw byte, so an undefined byte maps to the 0xFF
        /// code. A null message becomes an empty string.
        /// </summary>
        private FingerprintResult(bool success, FingerprintError error, byte rawConfirmationCode, string message, System.Exception exception)
        {
            Success = success;
            Error = error;
            RawConfirmationCode = rawConfirmationCode;
            ConfirmationCode = ConfirmationCodeConverter.ToConfirmationCode(rawConfirmationCode);
            Message = message ?? string.Empty;
            Exception = exception;
        }

        public bool Success { get; }
        public FingerprintError Error { get; }
        public FingerprintConfirmationCode ConfirmationCode { get; }
        public byte RawConfirmationCode { get; }
        public string Message { get; }
        public System.Exception Exception { get; }

        public static FingerprintResult Ok(string message = "成功。")
        {
            // A success always carries raw code 0x00.
            return new FingerprintResult(true, FingerprintError.None, 0x00, message, null);
        }

        public static FingerprintResult Fail(
            FingerprintError error,
            string message,
            System.Exception exception = null,
            byte rawConfirmationCode = 0xFF)
        {
            // Unless a raw code is supplied, failures carry 0xFF, as Cancelled and Timeout always
            // do.
            return new FingerprintResult(false, error, rawConfirmationCode, message, exception);
        }

        public static FingerprintResult Cancelled(string message = "操作已取消。")
        {
            return new FingerprintResult(false, FingerprintError.Cancelled, 0xFF, message, null);
        }

        public static FingerprintResult Timeout(string message = "操作超时。")
        {
            return new FingerprintResult(false, FingerprintError.Timeout, 0xFF, message, null);
        }
    }
}
