/*
 * Declares the public listener contracts, parameterless and typed, and the sink that receives
 * runtime log output with its level, category, message and exception.
 */
using System;

namespace Evtebex.HB160.Fingerprint
{
    /// <summary>
    /// 无参数监听接口。
    /// </summary>
    public interface IFingerprintListener
    {
        void AddListener(Action listener);

        void RemoveListener(Action listener);
    }

    /// <summary>
    /// 带参数监听接口。
    /// </summary>
    public interface IFingerprintListener<T>
    {
        void AddListener(Action<T> listener);

        void RemoveListener(Action<T> listener);

        /// <summary>
        /// Only the typed form can remove every listener at once.
        /// </summary>
        void RemoveAllListeners();
    }

    /// <summary>
    /// 指纹运行时日志输出接口。
    /// </summary>
    public interface IFingerprintLogSink
    {
        void Write(FingerprintLogLevel level, string category, string message, Exception exception);
    }
}
