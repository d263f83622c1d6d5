/*
 * Provides listener registries that run callbacks in registration order from an immutable
 * snapshot. Add and remove rebuild the snapshot under a lock and publish it with Volatile.Write,
 * while Invoke reads it with Volatile.Read and takes no lock, so a callback may add or remove
 * listeners mid-invoke without affecting that pass. Null and duplicate listeners are ignored, and
 * an exception from one callback goes to ListenerException while the loop continues.
 * Listener is the parameterless form; ListenerEvent<T> is the typed form SerialDevice exposes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>封装可安全存储的一个事件源触发点。回调顺序为注册顺序，一个回调异常不阻止后续回调。</summary>
internal sealed class Listener
{
    private readonly object gate = new object();
    private readonly List<Action> listeners = new List<Action>();
    private Action[] snapshot = Array.Empty<Action>();

    internal Action<Exception> ListenerException { get; set; }

    internal void AddListener(Action listener)
    {
        if (listener == null) return;
        lock (gate)
        {
            // Contains uses delegate equality, so the same method on the same target is registered
            // once, and Remove takes out that one entry.
            if (listeners.Contains(listener)) return;
            listeners.Add(listener);
            Volatile.Write(ref snapshot, listeners.ToArray());
        }
    }

    internal void RemoveListener(Action listener)
    {
        if (listener == null) return;
        lock (gate)
        {
            if (!listeners.Remove(listener)) return;
            Volatile.Write(ref snapshot, listeners.ToArray());
        }
    }

    internal void Invoke()
    {
        // The snapshot is read once, so a listener added during this pass first runs on the next
        // Invoke.
        var current = Volatile.Read(ref snapshot);
        for (var index = 0; index < current.Length; index++)
        {
            try { current[index](); }
            catch (Exception exception) { ListenerException?.Invoke(exception); }
        }
    }

    internal void RemoveAllListeners()
    {
        lock (gate)
        {
            listeners.Clear();
            Volatile.Write(ref snapshot, Array.Empty<Action>());
        }
    }
}

namespace Evtebex.HB160.Serial
{
    /// <summary>带强类型回调的线程安全监听器注册点。回调只接收事件传入的冻结事件值。</summary>
    internal sealed class ListenerEvent<T> : IListenerEvent<T>
    {
        private readonly object gate = new object();
        private readonly List<Action<T>> listeners = new List<Action<T>>();
        private Action<T>[] snapshot = Array.Empty<Action<T>>();

        internal Action<Exception> ListenerException { get; set; }

        public void AddListener(Action<T> listener)
        {
            if (listener == null) return;
            lock (gate)
            {
                if (listeners.Contains(listener)) return;
                listeners.Add(listener);
                Volatile.Write(ref snapshot, listeners.ToArray());
            }
        }

        public void RemoveListener(Action<T> listener)
        {
            if (listener == null) return;
            lock (gate)
            {
                if (!listeners.Remove(listener)) return;
                Volatile.Write(ref snapshot, listeners.ToArray());
            }
        }

        public void RemoveAllListeners()
        {
            lock (gate)
            {
                listeners.Clear();
                Volatile.Write(ref snapshot, Array.Empty<Action<T>>());
            }
        }

        internal void Invoke(T value)
        {
            var current = Volatile.Read(ref snapshot);
            for (var index = 0; index < current.Length; index++)
            {
                // With ListenerException null, a throwing listener's exception is dropped;
                // SerialDevice leaves it null only for its error event.
                try { current[index](value); }
                catch (Exception exception) { ListenerException?.Invoke(exception); }
            }
        }

        internal void Dispose() => RemoveAllListeners();
    }
}
