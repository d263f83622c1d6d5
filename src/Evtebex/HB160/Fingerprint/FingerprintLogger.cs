/*
 * Collects log entries from any thread into a locked queue. Flush later delivers them in order,
 * either to registered sinks or, when there are none, to the Unity console. Filtering happens at
 * write time, so disabled or too-verbose messages never reach the queue. Command and RawPacket
 * only format text and pass it to Write.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Evtebex.HB160.Fingerprint
{
    public sealed class FingerprintLogEntry
    {
        public FingerprintLogEntry(
            FingerprintLogLevel level,
            string category,
            string message,
            Exception exception,
            int threadId)
        {
            Level = level;
            Category = category;
            Message = message;
            Exception = exception;
            ThreadId = threadId;
            // Stamped when the entry is created, so the time reflects when Write ran, not when
            // Flush delivered it.
            Timestamp = DateTimeOffset.Now;
        }

        public DateTimeOffset Timestamp { get; }
        public FingerprintLogLevel Level { get; }
        public string Category { get; }
        public string Message { get; }
        public Exception Exception { get; }
        public int ThreadId { get; }
    }

    /// <summary>
    /// 运行时日志队列。写入可来自串口 IO 线程；刷新必须在 Unity 主线程调用，因为 UnityEngine.Debug
    /// 不应从后台线程调用。
    /// </summary>
    public sealed class FingerprintLogger
    {
        private readonly object gate = new object();
        private readonly List<IFingerprintLogSink> sinks = new List<IFingerprintLogSink>();
        private readonly Queue<FingerprintLogEntry> queue = new Queue<FingerprintLogEntry>();

        /// <summary>
        /// Defaults to false, so nothing is queued until a caller enables it.
        /// </summary>
        public bool Enabled { get; set; }
        public FingerprintLogLevel MinimumLevel { get; set; } = FingerprintLogLevel.Info;
        public bool RawPacketEnabled { get; set; }

        public void AddSink(IFingerprintLogSink sink)
        {
            if (sink == null) throw new ArgumentNullException(nameof(sink));
            // Adding the same sink twice has no effect.
            lock (gate) if (!sinks.Contains(sink)) sinks.Add(sink);
        }

        public void RemoveSink(IFingerprintLogSink sink)
        {
            lock (gate) sinks.Remove(sink);
        }

        public void Write(FingerprintLogLevel level, string category, string message, Exception exception = null)
        {
            // The None level is dropped, and so is any level whose enum value is greater than
            // MinimumLevel. With the default Info threshold, only levels at or below Info are
            // kept.
            if (!Enabled || level == FingerprintLogLevel.None || level > MinimumLevel) return;
            lock (gate) queue.Enqueue(new FingerprintLogEntry(level, category, message, exception, Thread.CurrentThread.ManagedThreadId));
        }

        public void Flush()
        {
            FingerprintLogEntry[] entries;
            IFingerprintLogSink[] currentSinks;
            // The queue and sink list are copied under the lock and delivered outside it, so
            // writers on other threads are not held up by slow sinks. Entries written during
            // delivery wait for the next Flush.
            lock (gate)
            {
                entries = queue.ToArray();
                queue.Clear();
                currentSinks = sinks.ToArray();
            }

            foreach (FingerprintLogEntry entry in entries)
            {
                // Without sinks, each entry goes to the Unity console instead.
                if (currentSinks.Length == 0)
                {
                    WriteToUnity(entry);
                    continue;
                }

                foreach (IFingerprintLogSink sink in currentSinks)
                {
                    // A sink that throws is reported through Debug.LogException and does not stop
                    // the other sinks or later entries.
                    try { sink.Write(entry.Level, entry.Category, entry.Message, entry.Exception); }
                    catch (Exception exception) { Debug.LogException(exception); }
                }
            }
        }

        public void Command(FingerprintLogLevel level, string phase, FingerprintCommand command, string detail = null)
        {
            Write(level, "Command", phase + ": " + command + (detail == null ? string.Empty : " - " + detail));
        }

        public void RawPacket(string direction, FingerprintCommand command, int length)
        {
            // Raw packet lines need both RawPacketEnabled and a MinimumLevel that admits Trace.
            if (!RawPacketEnabled) return;
            Write(FingerprintLogLevel.Trace, "Protocol", direction + " " + command + "，长度=" + length);
        }

        private static void WriteToUnity(FingerprintLogEntry entry)
        {
            string text = "[HB160][" + entry.Category + "] " + entry.Message;
            if (entry.Exception != null) text += " " + entry.Exception;
            // Every level other than Error and Warning goes to Debug.Log.
            if (entry.Level == FingerprintLogLevel.Error) Debug.LogError(text);
            else if (entry.Level == FingerprintLogLevel.Warning) Debug.LogWarning(text);
            else Debug.Log(text);
        }
    }
}
