/*
 * Implements IAsyncResult for an operation that yields no value, only success or an exception. The
 * operation's owner calls SetAsCompleted exactly once. The caller either gets the callback or
 * calls EndInvoke, which blocks until completion and rethrows any stored exception. The wait
 * handle is created lazily, and Interlocked calls keep its creation and the completion flag
 * consistent across threads.
 */
using System;
using System.Threading;

namespace DRANOTRA.Kernel.Chat.Impl.Utilities
{
    public class AsyncResultNoResult : IAsyncResult
    {
        public AsyncResultNoResult(AsyncCallback callback, Object state)
        {
            asyncCallback = callback;
            asyncState = state;
        }

        public void SetAsCompleted(Exception ex, bool completedSync)
        {
            // The exception is stored before the state flips, so a thread that sees IsCompleted
            // also sees the failure.
            exception = ex;

            // The atomic exchange lets only the first caller move the state away from pending. Any
            // later call throws InvalidOperationException.
            int prevState = Interlocked.Exchange(ref completedState,
                completedSync ? stateCompletedSync : stateCompletedAsync);
            if (prevState != statePending)
                throw new InvalidOperationException("Result can only be set once");

            // The handle exists only if someone has asked for AsyncWaitHandle. Otherwise the
            // getter will create it already signaled.
            if (asyncWaitHandle != null)
                asyncWaitHandle.Set();

            // The callback runs on the thread that completes the operation, after the handle has
            // been set.
            if (asyncCallback != null)
                asyncCallback(this);
        }

        public void EndInvoke()
        {
            if (!IsCompleted)
            {
                // Waiting happens only while pending. The handle is then closed and cleared, so
                // later AsyncWaitHandle reads build a new, already signaled one.
                AsyncWaitHandle.WaitOne();
                asyncWaitHandle.Close();
                asyncWaitHandle = null;  // allow early GC
            }

            // If operation wasn't successful, throw exception
            if (exception != null) throw exception;
        }

        public object AsyncState
        {
            get { return asyncState; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                if (asyncWaitHandle == null)
                {
                    // The completion state is sampled before creating the event, so the event
                    // starts signaled if the work has already finished.
                    bool done = IsCompleted;
                    ManualResetEvent mre = new ManualResetEvent(done);
                    // Only the first thread to publish its event wins, and a losing thread
                    // disposes of its own copy.
                    if (Interlocked.CompareExchange(ref asyncWaitHandle,
                            mre, null) != null)
                    {
                        // Another thread created this object's event; dispose
                        // the event we just created
                        mre.Close();
                    }
                    else
                    {
                        // This covers completion landing between the sample and the publish, when
                        // SetAsCompleted saw no handle and so never set it.
                        if (!done && IsCompleted)
                        {
                            // If the operation wasn't done when we created
                            // the event but now it is done, set the event
                            asyncWaitHandle.Set();
                        }
                    }
                }
                return asyncWaitHandle;
            }
        }

        public bool CompletedSynchronously
        {
            // This stays false while pending, and it is true only when completion was reported as
            // synchronous.
            get { return completedState == stateCompletedSync; }
        }

        public bool IsCompleted
        {
            get { return completedState != statePending; }
        }

        /// <summary>
        /// The value is stored and returned as given, independent of the exception that EndInvoke
        /// throws.
        /// </summary>
        public Exception SubOperationException
        {
            get { return subOperationException; }
            set { subOperationException = value; }
        }

        internal object Data
        {
            get
            {
                return data;
            }
            set
            {
                // Data can be set once to a non-null value. Assigning null while it is empty
                // changes nothing, and any later set throws.
                if (data == null)
                    data = value;
                else
                    throw new System.InvalidOperationException("'AsyncResult.Data' cannot be overridden once it is set to a non-null value -- investigate why the attempt was made to set it second time");
            }
        }

        // Fields set at construction which never change while
        // operation is pending
        private readonly AsyncCallback asyncCallback;
        private readonly Object        asyncState;

        /// <summary>
        /// The states are pending, completed synchronously and completed asynchronously.
        /// completedState only moves away from pending once, through SetAsCompleted.
        /// </summary>
        private const Int32 statePending = 0;
        private const Int32 stateCompletedSync = 1;
        private const Int32 stateCompletedAsync = 2;
        private Int32 completedState = statePending;

        // ManualResetEvent For AsyncWaitHandle
        private ManualResetEvent asyncWaitHandle = null;

        // Field set when operation completes
        private Exception exception = null;

        private Exception subOperationException = null;

        private object data = null;
    }

}
