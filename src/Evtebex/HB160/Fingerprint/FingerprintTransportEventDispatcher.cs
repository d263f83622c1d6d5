/*
 * Holds the four transport event handler lists behind one lock and raises them so that a failing
 * handler never stops the others. Handlers are copied out under the lock and invoked outside it.
 * An exception from a data, opened or closed handler is recorded and passed to the error handlers;
 * an exception from an error handler is only recorded. Only the most recent exception is kept, and
 * ResetDiagnosticState clears it.
 */
using System;

namespace Evtebex.HB160.Fingerprint
{
    internal sealed class FingerprintTransportEventDispatcher
    {
        private readonly object m_SyncRoot = new object();
        private Action<byte[]>? m_DataReceived;
        private Action<Exception>? m_ErrorOccurred;
        private Action? m_Opened;
        private Action? m_Closed;
        /// <summary>
        /// Only the latest exception thrown by any handler during dispatch; each new one overwrites
        /// the previous one.
        /// </summary>
        private Exception? m_LastEventDispatchException;

        internal Exception? LastEventDispatchException
        {
            get
            {
                lock (m_SyncRoot)
                {
                    return m_LastEventDispatchException;
                }
            }
        }

        internal void AddDataReceived(Action<byte[]> handler)
        {
            lock (m_SyncRoot)
            {
                m_DataReceived += handler;
            }
        }

        internal void RemoveDataReceived(Action<byte[]> handler)
        {
            lock (m_SyncRoot)
            {
                m_DataReceived -= handler;
            }
        }
        internal void AddErrorOccurred(Action<Exception> handler)
        {
            lock (m_SyncRoot)
            {
                m_ErrorOccurred += handler;
            }
        }

        internal void RemoveErrorOccurred(Action<Exception> handler)
        {
            lock (m_SyncRoot)
            {
                m_ErrorOccurred -= handler;
            }
        }
        internal void AddOpened(Action handler)
        {
            lock (m_SyncRoot)
            {
                m_Opened += handler;
            }
        }

        internal void RemoveOpened(Action handler)
        {
            lock (m_SyncRoot)
            {
                m_Opened -= handler;
            }
        }
        internal void AddClosed(Action handler)
        {
            lock (m_SyncRoot)
            {
                m_Closed += handler;
            }
        }

        internal void RemoveClosed(Action handler)
        {
            lock (m_SyncRoot)
            {
                m_Closed -= handler;
            }
        }

        /// <summary>
        /// Iterates over a copied invocation list, so a handler may subscribe or unsubscribe during
        /// dispatch without affecting this round; every handler runs even if an earlier one throws.
        /// </summary>
        internal void RaiseDataReceived(byte[] data)
        {
            Delegate[] handlers = GetInvocationList(m_DataReceived);
            foreach (Action<byte[]> handler in handlers)
            {
                try
                {
                    handler( data );
                }
                catch (Exception exception)
                {
                    SetLastException( exception );
                    SafeRaiseError( exception );
                }
            }
        }
        /// <summary>
        /// The null check runs before any handler is invoked, so a null exception is never passed
        /// to the error handlers.
        /// </summary>
        internal void RaiseError(Exception exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException( nameof(exception) );
            }

            SafeRaiseError( exception );
        }
        internal void RaiseOpened()
        {
            SafeInvoke( GetInvocationList( m_Opened ) );
        }
        internal void RaiseClosed()
        {
            SafeInvoke( GetInvocationList( m_Closed ) );
        }
        internal void ResetDiagnosticState()
        {
            lock (m_SyncRoot)
            {
                m_LastEventDispatchException = null;
            }
        }

        /// <summary>
        /// Drops every subscriber at once; any dispatch already running finishes with the list it
        /// copied.
        /// </summary>
        internal void ClearHandlers()
        {
            lock (m_SyncRoot)
            {
                m_DataReceived = null;
                m_ErrorOccurred = null;
                m_Opened = null;
                m_Closed = null;
            }
        }

        /// <summary>
        /// Does for the parameterless Opened and Closed handlers what RaiseDataReceived does for
        /// the data handlers: it isolates, records and reports each failure.
        /// </summary>
        private void SafeInvoke(Delegate[] handlers)
        {
            foreach (Action handler in handlers)
            {
                try
                {
                    handler();
                }
                catch (Exception exception)
                {
                    SetLastException( exception );
                    SafeRaiseError( exception );
                }
            }
        }
        /// <summary>
        /// Exceptions from error handlers are recorded but not raised again, which keeps a failing
        /// error handler from starting a recursive loop of error reports.
        /// </summary>
        private void SafeRaiseError(Exception exception)
        {
            Delegate[] handlers = GetInvocationList(m_ErrorOccurred);
            foreach (Action<Exception> handler in handlers)
            {
                try
                {
                    handler( exception );
                }
                catch (Exception handlerException)
                {
                    SetLastException( handlerException );
                }
            }
        }
        private void SetLastException(Exception exception)
        {
            lock (m_SyncRoot)
            {
                m_LastEventDispatchException = exception;
            }
        }
        /// <summary>
        /// Returns an empty array for a null delegate so callers can loop without a null check; the
        /// returned array is separate from the delegate, so later subscription changes do not alter
        /// it.
        /// </summary>
        private Delegate[] GetInvocationList(Delegate? handlers)
        {
            lock (m_SyncRoot)
            {
                return handlers == null ? Array.Empty<Delegate>() : handlers.GetInvocationList();
            }
        }
    }
}
