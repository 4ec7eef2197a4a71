using System;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Collaboration.AudioVideo;
using System.Diagnostics;
using Microsoft.Rtc.Sip;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Sdk.Categories.Routing;
using DRANOTRA.Kernel.Chat.Impl.Utilities;
using DRANOTRA.Kernel.Common.Log;
using DRANOTRA.Kernel.Chat.Impl.CF;
using System.Reflection;
using Microsoft.Rtc.Sdk.Categories;
using log4net;

namespace DRANOTRA.Kernel.Chat.Impl
{
    /// <summary>
    /// Outgoing IM session that owns its own Conversation and InstantMessagingCall, created
    /// together in the constructor.
    /// </summary>
    public class LIOutgoingInstantMessage : LIInstantMessage
    {
        private static readonly ILog log = LogManagerWrapper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// The message that is sent as soon as the call is established.
        /// </summary>
        private String initialMessage;
        public String InitialMessage
        {
            get { return initialMessage; }
            set { this.initialMessage = value; }
        }

        /// <summary>
        /// Instnatiates a new outgoing IM session
        /// </summary>
        /// <param name="endpoint"></param>
        public LIOutgoingInstantMessage(LocalEndpoint endpoint)
        { 
            this.endpoint = endpoint;
            // The call is bound to this conversation, so conference joins made later through
            // call.Conversation act on the same session.
            this.conversation = new Conversation(this.endpoint);
            this.call = new InstantMessagingCall(conversation);
        }

        /// <summary>
        /// Initiates a call
        /// </summary>
        /// <param name="uri">the remote uri to call</param>
        /// <param name="initialMessage">the initial message to send</param>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IAsyncResult BeginInitiate(string uri, string initialMessage, AsyncCallback callback, object state)
        {
            List<String> uris = new List<string>();
            uris.Add(uri);
            // A single uri goes down the one-to-one path, because Process only builds a conference
            // when more than one uri is given.
            return BeginInitiate(uris, initialMessage, callback, state); 
        }

        /// <summary>
        /// Initiates a conference
        /// </summary>
        /// <param name="uris"></param>
        /// <param name="initialMessage"></param>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IAsyncResult BeginInitiate(List<String> uris, string initialMessage, AsyncCallback callback, object state)
        {
            // Process is started before the result is returned, so the callback can run before the
            // caller holds the IAsyncResult.
            InitiateImSessionAsyncResult result = new InitiateImSessionAsyncResult(this,call, uris, initialMessage, callback, state);
            result.Process();
            return result;
        }

        /// <summary>
        /// Finishes an init request
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public string EndInitiate(IAsyncResult result)
        {
            InitiateImSessionAsyncResult asyncResult = result as InitiateImSessionAsyncResult;
            // EndInvoke comes first, so message and termination handlers are only attached after
            // the whole chain has finished; a failure in the chain surfaces here and skips the
            // subscriptions.
            String uri = asyncResult.EndInvoke();
            this.SubscribeToIncomingMessages();
            this.SubscribeToCallTerminated();
            return uri;
        }


        private class InitiateImSessionAsyncResult : AsyncResult<String>
        {
            private Call call;
            private List<String> uris;
            private String initialMessage;
            private LIOutgoingInstantMessage outgoing;
            private int pendingDeliveries;
            private bool delivered;
            private Exception deliveryFailure;

            public InitiateImSessionAsyncResult(LIOutgoingInstantMessage outGoingMessage,Call call, List<String> uris, String initialMsg, AsyncCallback callback, object state)
                : base(callback, state)
            {
                this.call = call;
                this.uris = uris;
                this.initialMessage = initialMsg; ;
                this.outgoing = outGoingMessage;
            }

            public void Process()
            {
                // A call that is already Established is marked complete and not set up again.
                if(call.State == CallState.Established)
                    { SetAsCompleted(null,true); return; }

                // Two or more uris make a conference; exactly one makes a direct call. An empty
                // list reaches uris[0] and fails inside the try, ending the result with that
                // exception.
                if (uris.Count > 1)
                {
                    EstablishConferenceCall();
                }
                else
                    this.EstablishCall();
            }

            void EstablishCall()
            {
                try
                {
                    IAsyncResult callResult = call.BeginEstablish(uris[0], null, this.EstablishCallCompleted, null);
                }
                catch (Exception ex)
                {
                    base.SetAsCompleted(ex, true);
                }
     
            }

            private void EstablishCallCompleted(IAsyncResult result)
            {
                try
                {
                    this.call.EndEstablish(result);
                    // The opening message goes out only after EndEstablish succeeds; a send
                    // failure completes the result with the exception.
                    this.outgoing.BeginSendMessage(this.initialMessage, SendMessageCompleted, null);
                }
                catch (Exception ex)
                {
                    base.SetAsCompleted(ex, true);
                }

            }
            void EstablishConferenceCall()
            {
                try
                {
                    Conversation conversation = call.Conversation;
                    ConferenceJoinOptions confoptions = new ConferenceJoinOptions();
                    // The conference is escalated from the existing text session, so it reuses the
                    // conversation the call already belongs to.
                    confoptions.JoinMode = JoinMode.FromExistingTextSession;
                    conversation.ConferenceSession.BeginJoin(confoptions, JoinCompleted, null);
                }
                catch (Exception ex)
                {
                    base.SetAsCompleted(ex, true);
                }
            }
            void JoinCompleted(IAsyncResult result)
            {
                try
                {
                    this.call.Conversation.ConferenceSession.EndJoin(result);
                    // The IM call is established only after the join finishes, so the call opens
                    // against the conference rather than a single peer.
                    IAsyncResult callResult = this.call.BeginEstablish(EstablishCompleted, null);
                }
                catch (Exception ex)
                {
                    base.SetAsCompleted(ex, true);
                }
            }
            void EstablishCompleted(IAsyncResult result)
            {
                try
                {
                    this.call.EndEstablish(result);
                    ConferenceInvitationDeliverOptions inviteOptions = new ConferenceInvitationDeliverOptions();
                    inviteOptions.ToastMessage = new ToastMessage("Join LP Conference");
                    // One invitation object carries the deliveries to every uri, and it is passed
                    // as the async state so EndDeliver can retrieve it.
                    ConferenceInvitation deliverInvite = new ConferenceInvitation(this.call.Conversation);
                    pendingDeliveries = this.uris.Count;
                    foreach (String uri in this.uris)
                    {
                        // Each delivery completes on its own; EndDeliver sends the initial message
                        // once, after the last of them.
                        deliverInvite.BeginDeliver(uri, inviteOptions, EndDeliver, deliverInvite);
                    }
                }
                catch (Exception ex)
                {
                    base.SetAsCompleted(ex, true);
                }
            }
            /// <summary>
            /// The last delivery to end sends the message when any invitee joined, or else completes
            /// the result with the error.
            /// </summary>
            void EndDeliver(IAsyncResult result)
            {
                try
                {
                    ConferenceInvitation invite = result.AsyncState as ConferenceInvitation;
                    invite.EndDeliver(result);
                    delivered = true;
                }
                catch (Exception ex)
                {
                    log.Error("Failed to send conference invites", ex);
                    deliveryFailure = ex;
                }
                if (System.Threading.Interlocked.Decrement(ref pendingDeliveries) != 0)
                    return;
                if (delivered)
                    this.outgoing.BeginSendMessage(this.initialMessage, SendMessageCompleted, null);
                else
                    base.SetAsCompleted(deliveryFailure, true);
            }
            private void SendMessageCompleted(IAsyncResult result)
            {
                try
                {
                    this.outgoing.EndSendMessage(result);
                    // A null exception marks success; EndInvoke then hands back the String result.
                    base.SetAsCompleted(null, true); 
                }
                catch (Exception ex)
                {
                    base.SetAsCompleted(ex, true);
                }
            }
        }

    }
}
