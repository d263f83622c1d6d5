/*
 * Generic counterpart of FingerprintResult that also carries a data value. Codes, messages and
 * factory defaults behave the same way.
 */
namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintResult<T>
    {
        private FingerprintResult(
            bool success,
            FingerprintError error,
            byte rawConfirmationCode,
            string message,
            System.Exception exception,
            T data)
        {
            Success = success;
            Error = error;
            RawConfirmationCode = rawConfirmationCode;
            // Uses the same mapping as the non-generic result, so undefined raw bytes become the
            // 0xFF code.
            ConfirmationCode = ConfirmationCodeConverter.ToConfirmationCode(rawConfirmationCode);
            Message = message ?? string.Empty;
            Exception = exception;
            Data = data;
        }

        public bool Success { get; }
        public FingerprintError Error { get; }
        public FingerprintConfirmationCode ConfirmationCode { get; }
        public byte RawConfirmationCode { get; }
        public string Message { get; }
        public System.Exception Exception { get; }
        public T Data { get; }

        public static FingerprintResult<T> Ok(T data, string message = "成功。")
        {
            return new FingerprintResult<T>(true, FingerprintError.None, 0x00, message, null, data);
        }

        public static FingerprintResult<T> Fail(
            FingerprintError error,
            string message,
            System.Exception exception = null,
            byte rawConfirmationCode = 0xFF)
        {
            // Every failed result holds default(T), so Data is null on failure for reference
            // types.
            return new FingerprintResult<T>(false, error, rawConfirmationCode, message, exception, default(T));
        }

        public static FingerprintResult<T> Cancelled(string message = "操作已取消。")
        {
            // Cancelled and Timeout both go through Fail, so they also carry raw code 0xFF and no
            // exception.
            return Fail(FingerprintError.Cancelled, message);
        }

        public static FingerprintResult<T> Timeout(string message = "操作超时。")
        {
            return Fail(FingerprintError.Timeout, message);
        }
    }
}
