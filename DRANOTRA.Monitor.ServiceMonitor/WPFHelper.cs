using System;
using System.Windows.Threading;

namespace DRANOTRA.Monitor.ServiceMonitor {
    /// <summary>
    /// Defines the WPFHelper static class.
    /// </summary>
    public static class WPFHelper {
        /// <summary>
        /// Invokes the specified dispatcher that the current calling thread has to wait.
        /// </summary>
        /// <param name="dispatcherObject">The dispatcher object.</param>
        /// <param name="action">The action.</param>
        public static void SynchronizeAction(this DispatcherObject dispatcherObject, Action<object> action) {
            // Runs the action at once on the UI thread; from any other thread it blocks until the
            // dispatcher has run it.
            if(dispatcherObject.CheckAccess()) {
                action.Invoke(null);
            } else {
                dispatcherObject.Dispatcher.Invoke(DispatcherPriority.Normal, action, null);
            }
        }

        /// <summary>
        /// Same as above, with one typed argument passed through to the action.
        /// </summary>
        public static void SynchronizeAction<T>(this DispatcherObject dispatcherObject, Action<T> action, T parameter)
        {
            if (dispatcherObject.CheckAccess())
            {
                action.Invoke(parameter);
            }
            else
            {
                dispatcherObject.Dispatcher.Invoke(DispatcherPriority.Normal, action, parameter);
            }
        }
    }
}
