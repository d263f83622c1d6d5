/*
 * Holds four multicast listener lists behind one lock and raises them for the transport. Each
 * raise takes a snapshot of the list under the lock, then calls every listener outside it, one by
 * one. An exception from a data, opened or closed listener is stored as the last error and passed
 * to the error listeners, and the remaining listeners still run. An exception from an error
 * listener is only stored.
 */
using System;

internal sealed class EventDispatcher
{
    #region 私有字段

    private readonly object gate = new object();
    private Action<byte[]> dataReceived;
    private Action<Exception> errorOccurred;
    private Action opened;
    private Action closed;
    /// <summary>
    /// Holds exceptions thrown by listeners; exceptions passed to RaiseError are not stored here.
    /// </summary>
    private Exception lastException;

    #endregion

    #region 公开属性

    internal Exception LastError
    {
        get
        {
            lock (gate)
            {
                return lastException;
            }
        }
    }

    #endregion

    #region 监听管理

    /// <summary>
    /// Delegate combination replaces the field, so adds and removes take the lock to avoid losing a
    /// concurrent change.
    /// </summary>
    internal void AddDataReceivedHandler(Action<byte[]> listener)
    {
        lock (gate) dataReceived += listener;
    }

    internal void RemoveDataReceivedHandler(Action<byte[]> listener)
    {
        lock (gate) dataReceived -= listener;
    }

    internal void AddErrorHandler(Action<Exception> listener)
    {
        lock (gate) errorOccurred += listener;
    }

    internal void RemoveErrorHandler(Action<Exception> listener)
    {
        lock (gate) errorOccurred -= listener;
    }

    internal void AddOpenedHandler(Action listener)
    {
        lock (gate) opened += listener;
    }

    internal void RemoveOpenedHandler(Action listener)
    {
        lock (gate) opened -= listener;
    }

    internal void AddClosedHandler(Action listener)
    {
        lock (gate) closed += listener;
    }

    internal void RemoveClosedHandler(Action listener)
    {
        lock (gate) closed -= listener;
    }

    #endregion

    #region 事件派发

    internal void RaiseDataReceived(byte[] data)
    {
        // Works on a snapshot, so a listener added or removed during this raise takes effect from
        // the next one.
        var listeners = GetInvocationList(dataReceived);

        foreach (Action<byte[]> listener in listeners)
        {
            try
            {
                listener.Invoke(data);
            }
            catch (Exception ex)
            {
                SetLastException(ex);
                DispatchError(ex);
            }
        }
    }

    internal void RaiseError(Exception exception)
    {
        if (exception == null)
        {
            throw new ArgumentNullException(nameof(exception));
        }

        // Does not touch lastException.
        DispatchError(exception);
    }

    internal void RaiseOpened()
    {
        InvokeListeners(GetInvocationList(opened));
    }

    internal void RaiseClosed()
    {
        InvokeListeners(GetInvocationList(closed));
    }

    internal void ClearLastError()
    {
        lock (gate)
        {
            lastException = null;
        }
    }

    internal void ClearHandlers()
    {
        lock (gate)
        {
            dataReceived = null;
            errorOccurred = null;
            opened = null;
            closed = null;
        }
    }

    private void InvokeListeners(Delegate[] listeners)
    {
        foreach (Action listener in listeners)
        {
            try
            {
                listener.Invoke();
            }
            catch (Exception ex)
            {
                SetLastException(ex);
                DispatchError(ex);
            }
        }
    }

    /// <summary>
    /// Failures of error listeners are only recorded, never re-dispatched, so a throwing error
    /// listener cannot cause recursion.
    /// </summary>
    private void DispatchError(Exception exception)
    {
        var listeners = GetInvocationList(errorOccurred);

        foreach (Action<Exception> listener in listeners)
        {
            try
            {
                listener.Invoke(exception);
            }
            catch (Exception ex)
            {
                SetLastException(ex);
            }
        }
    }

    private void SetLastException(Exception exception)
    {
        lock (gate)
        {
            lastException = exception;
        }
    }

    /// <summary>
    /// Returns an empty array when nothing is subscribed, so raising with no listeners does
    /// nothing.
    /// </summary>
    private Delegate[] GetInvocationList(Delegate source)
    {
        lock (gate)
        {
            return source == null
                ? Array.Empty<Delegate>()
                : source.GetInvocationList();
        }
    }

    #endregion
}
