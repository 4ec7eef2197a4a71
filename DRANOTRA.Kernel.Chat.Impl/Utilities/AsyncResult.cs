using System;

namespace DRANOTRA.Kernel.Chat.Impl.Utilities
{
    /// <summary>
    /// This class wraps a TResult.
    /// </summary>
    /// <typeparam name="TResult">The type of the wrapped TResult.</typeparam>
    public class AsyncResult<TResult>
        : AsyncResultNoResult
    {
        #region Variables...
        /// <summary>
        /// Holds default(TResult) until SetAsCompleted stores a value, so reading it before
        /// completion gives null or zero rather than a real result.
        /// </summary>
        TResult result = default(TResult);
        #endregion

        #region Construction...
        /// <summary>Initializes a new instance of the AsyncResult class.</summary>
        /// <param name="callback">
        /// The AsyncCallback delegate.
        /// </param>
        /// <param name="state">
        /// An object that contains state information for this request.
        /// </param>
        public AsyncResult(AsyncCallback callback, object state) : base(callback, state) 
        { 
        }
        #endregion

        #region SetAsCompleted methods...
        /// <summary>
        /// Marks the asynchronous result as successful completed passing a result.
        /// </summary>
        /// <param name="result">the result of this asynchronous call</param>
        /// <param name="completedSync">
        /// True if the asynchronous call completed synchronously.
        /// </param>
        public void SetAsCompleted(TResult result, bool completedSync)
        {
            // Save the asynchronous operation's target TResult value
            this.result = result;

            // Pass completedSync to the base AsyncResultNoResult's SetAsCompleted
            base.SetAsCompleted( null, completedSync );
        }

        /// <summary>
        /// This is called by the End method. It calls the AsyncResultNoResult.End (which
        /// blocks if necessary, throws an exception if not successfully completed, and
        /// gives the user any exception) and then returns the resulting TResult.
        /// </summary>
        /// <returns>The result.</returns>
        public new TResult EndInvoke()
        {
            // This code must expicitly wait until the operation completes 
            // so that an exception can be thrown if it did not succeed.
            base.EndInvoke();
            // Reached only after base.EndInvoke returns without throwing, so a failed operation
            // never hands back this field; it is written before the base completion call, so
            // waiters see the stored value.
            return result;
        }
        #endregion
    }
}
