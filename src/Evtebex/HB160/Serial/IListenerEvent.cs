/*
 * Declares add, remove and remove-all registration for Action<T> listeners in the serial
 * namespace.
 */
using System;

namespace Evtebex.HB160.Serial
{
    public interface IListenerEvent<T>
    {
        #region 监听事件

        void AddListener(Action<T> listener);

        void RemoveListener(Action<T> listener);

        void RemoveAllListeners();

        #endregion
    }
}
