/*
 * Keeps lock-guarded lists of parameterless and one-argument callbacks and raises them in the
 * order they were registered. Adds and removes run under a lock and publish a fresh array copy.
 * Invoke reads that array without the lock, so changes made while listeners are running take
 * effect from the next Invoke. An exception thrown by a listener is handed to ListenerException,
 * and the remaining listeners still run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Evtebex.HB160.Serial
{
    internal sealed class ListenerEvent
    {
        private readonly object sync = new object();
        private readonly List<Action> listeners = new List<Action>();
        /// <summary>
        /// The array is replaced on every change and never edited in place, so a reader that has
        /// already taken it always sees a stable set.
        /// </summary>
        private Action[] snapshot = Array.Empty<Action>();

        internal Action<Exception> ListenerException { get; set; }

        internal void AddListener(Action listener)
        {
            if (listener == null) return;
            lock (sync)
            {
                // Delegates that compare equal (same method and target) are stored once; a second
                // add does nothing.
                if (listeners.Contains(listener)) return;
                listeners.Add(listener);
                Volatile.Write(ref snapshot, listeners.ToArray());
            }
        }

        internal void RemoveListener(Action listener)
        {
            if (listener == null) return;
            lock (sync)
            {
                // Removing a listener that is not registered leaves the snapshot untouched.
                if (!listeners.Remove(listener)) return;
                Volatile.Write(ref snapshot, listeners.ToArray());
            }
        }

        internal void Invoke()
        {
            Action[] current = Volatile.Read(ref snapshot);
            for (int index = 0; index < current.Length; index++)
            {
                // When no ListenerException handler is set, the listener's exception is discarded.
                try { current[index].Invoke(); }
                catch (Exception exception) { ListenerException?.Invoke(exception); }
            }
        }

        internal void Clear()
        {
            lock (sync)
            {
                listeners.Clear();
                Volatile.Write(ref snapshot, Array.Empty<Action>());
            }
        }
    }

    /// <summary>
    /// Generic form with the same copy-on-write rules, exposed through IListenerEvent&lt;T&gt;;
    /// Clear is identical to RemoveAllListeners.
    /// </summary>
    internal sealed class ListenerEvent<T> : IListenerEvent<T>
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

        internal void Clear()
        {
            RemoveAllListeners();
        }
    }
}
