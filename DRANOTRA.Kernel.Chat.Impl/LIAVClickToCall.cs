/*
 * Places a click-to-call as a Begin/End pair. Begin creates a Conversation and an AudioVideoCall
 * on the endpoint, dials the callback number, and once that call is established transfers it to
 * the destination. A failure at any step terminates the call and completes the async result with
 * the exception for EndInvoke to report. Success completes the result with no exception after the
 * transfer ends.
 */
using System;
using DRANOTRA.Kernel.Chat.Impl.Utilities;
using Microsoft.Rtc.Collaboration;
using System.Reflection;
using log4net;
using log4net.Config;
using Microsoft.Rtc.Collaboration.AudioVideo;

namespace DRANOTRA.Kernel.Chat.Impl
{
    /// <summary>
    /// Click-to-call: calls the callback number, then transfers the call to the destination.
    /// </summary>
    public class LIAVClickToCall
    {
        private static readonly log4net.ILog log = DRANOTRA.Kernel.Common.Log.LogManagerWrapper.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Carries the call and both addresses through the chained establish and transfer
        /// callbacks.
        /// </summary>
        private class EstablishAVCallbackAsyncResult : AsyncResultNoResult
        {
            public EstablishAVCallbackAsyncResult(LocalEndpoint endpoint, AudioVideoCall call, String cbNumber, String destination, 
                                                AsyncCallback callback, object state)
                : base(callback, state)
            {
                callbackNumber = cbNumber;
                this.destination = destination;
                avCall = call;
                this.endpoint = endpoint;
            }


            public void Process()
            {
                try
                {
                    CallEstablishOptions establishOptions = new CallEstablishOptions();
                    // The callback leg may take up to three minutes to be established.
                    establishOptions.MaximumEstablishTime = new TimeSpan(0, 3, 0);
                    avCall.BeginEstablish(callbackNumber, establishOptions, new AsyncCallback(EndEstablishToCallbackNumber), avCall); ;

                }
                catch (Exception e)
                {
                    CleanUp();
                    // Completion is flagged synchronous because this failure happens on the thread
                    // that called BeginEstablishClickToCall.
                    this.SetAsCompleted(e, true);
                }
            }





            private void EndEstablishToCallbackNumber(IAsyncResult result)
            {
                try
                {
                    avCall.EndEstablish(result);
                    CallTransferOptions transferOptions = new CallTransferOptions();
                    // The transfer to the destination may take up to two minutes.
                    transferOptions.MaximumTransferTime = new TimeSpan(0, 2, 0);
                    avCall.BeginTransfer(destination, transferOptions, new AsyncCallback(EndTransfer), avCall);
                }
                catch (Exception e)
                {
                    CleanUp();
                    // Errors here arrive on a callback thread, so completion is flagged
                    // asynchronous.
                    this.SetAsCompleted(e, false);
                }
            }







            private void EndTransfer(IAsyncResult result)
            {
                try
                {
                    // AsyncState is the same avCall passed as state to BeginTransfer.
                    AudioVideoCall call = result.AsyncState as AudioVideoCall;

                    call.EndTransfer(result);

                    // On success the call is not terminated here; it is handed over by the
                    // transfer.
                    this.SetAsCompleted(null, false);

                }
                catch (Exception e)
                {
                    CleanUp();
                    this.SetAsCompleted(e, false);
                }
            }

            
            /// <summary>
            /// Starts termination without waiting. An exception from BeginTerminate is swallowed;
            /// EndTerminate runs later in the lambda.
            /// </summary>
            private void CleanUp()
            {
                try
                {
                    if (this.avCall != null)
                        this.avCall.BeginTerminate((IAsyncResult res) => { avCall.EndTerminate(res); }, null);
                }
                
                catch
                {
                }
            }



            AudioVideoCall avCall;
            string callbackNumber;
            string destination;
            LocalEndpoint endpoint;
        }
    
        public LIAVClickToCall(LocalEndpoint endpoint)
        {
            this.endpoint = endpoint;
        }



        /// <summary>
        /// Process runs on the caller's thread until BeginEstablish returns, so the returned result
        /// may already be completed with an error.
        /// </summary>
        public IAsyncResult BeginEstablishClickToCall(string callbackNumber, string destination, AsyncCallback callback, Object state) 
        {
            
            Conversation conversation = new Conversation(endpoint);
            AudioVideoCall call = new AudioVideoCall(conversation);
            

            EstablishAVCallbackAsyncResult asyncResult = new EstablishAVCallbackAsyncResult(endpoint, call, callbackNumber, destination, callback, state);
            asyncResult.Process();
            
            return asyncResult;
            
        }




        /// <summary>
        /// Passing an IAsyncResult that did not come from BeginEstablishClickToCall makes the cast
        /// yield null, and the call throws NullReferenceException.
        /// </summary>
        public void EndEstablishClickToCall(IAsyncResult result)
        {
            (result as EstablishAVCallbackAsyncResult).EndInvoke();
        }


        protected LocalEndpoint endpoint;
    }
}
