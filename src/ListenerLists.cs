/*
 * Keeps thread-safe listener lists for parameterless and single-value events. Adding or removing
 * copies the list into a new array under a lock, and raising reads that array without locking. A
 * listener that throws is passed to ErrorHandler, and the remaining listeners still run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Evtebex.HB160.Fingerprint;

internal sealed class ActionListenerList : IFingerprintListener
{
    private readonly object m_gate = new object();
    /// <summary>
    /// An immutable copy of m_listeners published with Volatile.Write; raisers iterate over it, so
    /// changes made during a raise take effect from the next raise.
    /// </summary>
    private Action[] m_snapshot = Array.Empty<Action>();
    private readonly List<Action> m_listeners = new List<Action>();

    internal Action<Exception> ErrorHandler { get; set; }

    public void AddListener(Action listener)
    {
        if (listener == null) return;
        lock (m_gate)
        {
            // Adding the same delegate twice is ignored, so each listener runs at most once per
            // raise.
            if (m_listeners.Contains(listener)) return;
            m_listeners.Add(listener);
            Volatile.Write(ref m_snapshot, m_listeners.ToArray());
        }
    }

    public void RemoveListener(Action listener)
    {
        if (listener == null) return;
        lock (m_gate)
        {
            // The snapshot is republished only when something was actually removed.
            if (!m_listeners.Remove(listener)) return;
            Volatile.Write(ref m_snapshot, m_listeners.ToArray());
        }
    }

    internal void RaiseAll()
    {
        var snapshot = Volatile.Read(ref m_snapshot);
        for (var i = 0; i < snapshot.Length; i++)
        {
            // A throwing listener does not stop later ones; with no ErrorHandler set, the
            // exception is dropped.
            try { snapshot[i](); }
            catch (Exception exception) { ErrorHandler?.Invoke(exception); }
        }
    }
}

internal sealed class ValueListenerList<T> : IFingerprintListener<T>
{
    private readonly object m_gate = new object();
    private Action<T>[] m_snapshot = Array.Empty<Action<T>>();
    private readonly List<Action<T>> m_listeners = new List<Action<T>>();

    internal Action<Exception> ErrorHandler { get; set; }

    public void AddListener(Action<T> listener)
    {
        if (listener == null) return;
        lock (m_gate)
        {
            if (m_listeners.Contains(listener)) return;
            m_listeners.Add(listener);
            Volatile.Write(ref m_snapshot, m_listeners.ToArray());
        }
    }

    public void RemoveListener(Action<T> listener)
    {
        if (listener == null) return;
        lock (m_gate)
        {
            if (!m_listeners.Remove(listener)) return;
            Volatile.Write(ref m_snapshot, m_listeners.ToArray());
        }
    }

    /// <summary>
    /// Only the value list offers clearing; it publishes the shared empty array.
    /// </summary>
    public void RemoveAllListeners()
    {
        lock (m_gate)
        {
            m_listeners.Clear();
            Volatile.Write(ref m_snapshot, Array.Empty<Action<T>>());
        }
    }

    internal void RaiseAll(T value)
    {
        var snapshot = Volatile.Read(ref m_snapshot);
        for (var i = 0; i < snapshot.Length; i++)
        {
            try { snapshot[i](value); }
            catch (Exception exception) { ErrorHandler?.Invoke(exception); }
        }
    }
}
