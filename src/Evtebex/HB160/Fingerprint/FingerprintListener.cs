/*
 * Holds the publicly exposed callback lists for fingerprint events, in one form without an
 * argument and one with an argument. Registration is serialised by a lock and publishes a new
 * array each time. Invoke walks the latest array without locking, so listeners added or removed
 * during an Invoke apply from the next one. Null and duplicate listeners are ignored. An exception
 * from a listener goes to ListenerException, and the remaining listeners still run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Evtebex.HB160.Fingerprint
{
    internal sealed class FingerprintListener : IFingerprintListener
    {
        private readonly object sync = new object();
        private readonly List<Action> listeners = new List<Action>();
        /// <summary>
        /// Replaced as a whole on every change instead of being edited, which lets Invoke iterate
        /// it without taking the lock.
        /// </summary>
        private Action[] snapshot = Array.Empty<Action>();

        internal Action<Exception> ListenerException { get; set; }

        public void AddListener(Action listener)
        {
            if (listener == null) return;
            lock (sync)
            {
                if (listeners.Contains(listener)) return;
                listeners.Add(listener);
                Volatile.Write(ref snapshot, listeners.ToArray());
            }
        }

        public void RemoveListener(Action listener)
        {
            if (listener == null) return;
            lock (sync)
            {
                if (!listeners.Remove(listener)) return;
                Volatile.Write(ref snapshot, listeners.ToArray());
            }
        }

        internal void Invoke()
        {
            Action[] current = Volatile.Read(ref snapshot);
            for (int index = 0; index < current.Length; index++)
            {
                // Without a ListenerException handler, the exception is discarded.
                try { current[index].Invoke(); }
                catch (Exception exception) { ListenerException?.Invoke(exception); }
            }
        }
    }

    /// <summary>
    /// Generic variant; RemoveAllListeners swaps in an empty array, so an Invoke that is already
    /// running finishes with the old set.
    /// </summary>
    internal sealed class FingerprintListener<T> : IFingerprintListener<T>
    {
        private readonly object sync = new object();
        private readonly List<Action<T>> listeners = new List<Action<T>>();
        private Action<T>[] snapshot = Array.Empty<Action<T>>();

        internal Action<Exception> ListenerException { get; set; }

        public void AddListener(Action<T> listener)
        {
            if (listener == null) return;
            lock (sync)
            {
                if (listeners.Contains(listener)) return;
                listeners.Add(listener);
                Volatile.Write(ref snapshot, listeners.ToArray());
            }
        }

        public void RemoveListener(Action<T> listener)
        {
            if (listener == null) return;
            lock (sync)
            {
                if (!listeners.Remove(listener)) return;
                Volatile.Write(ref snapshot, listeners.ToArray());
            }
        }

        public void RemoveAllListeners()
        {
            lock (sync)
            {
                listeners.Clear();
                Volatile.Write(ref snapshot, Array.Empty<Action<T>>());
            }
        }

        internal void Invoke(T args)
        {
            Action<T>[] current = Volatile.Read(ref snapshot);
            for (int index = 0; index < current.Length; index++)
            {
                try { current[index].Invoke(args); }
                catch (Exception exception) { ListenerException?.Invoke(exception); }
            }
        }
    }
}
