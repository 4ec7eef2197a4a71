using System;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Collaboration.AudioVideo;
using System.Diagnostics;
using Microsoft.Rtc.Sip;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Sdk.Categories.Routing;
using DRANOTRA.Kernel.Chat.Impl.Utilities;
using DRANOTRA.Kernel.Common.Log;
using log4net;
using System.Reflection;

namespace DRANOTRA.Kernel.Chat.Impl
{
    /// <summary>
    /// Incoming IM session built either from a direct call or from a conference invitation; the
    /// invitation form has no call until the conference accept finishes.
    /// </summary>
    public class LIIncomingInstantMessage : LIInstantMessage
    {

        private static readonly ILog log = LogManagerWrapper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private ConferenceInvitation invitation;

        public LIIncomingInstantMessage(LocalEndpoint endpoint, InstantMessagingCall call)
        {
            this.endpoint = endpoint;
            this.call = call;
            
            // Termination is subscribed at construction for a direct call, while the conference
            // form only subscribes in EndAcceptConference, once its call exists.
            SubscribeToCallTerminated();
            conversation = this.call.Conversation;
        }

        public LIIncomingInstantMessage(LocalEndpoint endpoint, ConferenceInvitation invite)
        {
            this.endpoint = endpoint;
            this.invitation = invite;
            this.conversation = this.invitation.Conversation;
        }

        public void DeclineCall()
        {
            log.DebugFormat("Declined call {0}", call.CallId);
            // The call is declined with SIP response code 605.
            call.Decline(new CallDeclineOptions(605));
        }

        /// <summary>
        /// Begins an asynchronous operation to accept a call
        /// </summary>
        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            // Accept is allowed only from the Incoming state; any other state throws at once
            // instead of failing asynchronously.
            if (call.State == CallState.Incoming)
            {
                AcceptAsyncResult result = new AcceptAsyncResult(call, callback, state);
                result.Process();
                return result;
            }
            else throw new InvalidOperationException(String.Format("Call is in the {0} state.", call.State));
        }

        public void EndAccept(IAsyncResult result)
        {
            AcceptAsyncResult asyncResult = result as AcceptAsyncResult;
            asyncResult.EndInvoke();
            // Incoming messages are subscribed only after EndInvoke returns, so a failed accept
            // leaves no handler attached.
            this.SubscribeToIncomingMessages();
        }

        public IAsyncResult BeginAcceptConference(AsyncCallback callback, object state)
        {
            // Only an ExternalPending invitation can be accepted. On this path call is still null,
            // so the constructor's call argument is null too.
            if (invitation.State == ConferenceInvitationState.ExternalPending)
            {
                AcceptConferenceInviteAsyncResult result = new AcceptConferenceInviteAsyncResult(invitation,call,callback, state);
                result.Process();
                // The conference flags are set as soon as the accept starts, before it is known
                // whether it succeeds.
                IsConference = true;
                ParticipantNumberChanged = true;
                return result;
            }
            else throw new InvalidOperationException(String.Format("Conference invite is in the {0} state.", invitation.State));
        }



        public void EndAcceptConference(IAsyncResult result)
        {
            AcceptConferenceInviteAsyncResult asyncResult = result as AcceptConferenceInviteAsyncResult;
            asyncResult.EndInvoke();
            // The call created during the join replaces the field, so subscriptions below attach
            // to the conference IM call.
            call  = asyncResult.Call;
            this.SubscribeToIncomingMessages();
            this.SubscribeToCallTerminated();
        }

        private class AcceptConferenceInviteAsyncResult : AsyncResultNoResult
        {
            ConferenceInvitation invite;
            public InstantMessagingCall Call;
            public AcceptConferenceInviteAsyncResult(ConferenceInvitation invitation, InstantMessagingCall c , AsyncCallback callback, object state)
                : base(callback, state)
            {
                    invite = invitation;
                    this.Call = c;
            }

            public void Process()
            {
                try
                { 
                    invite.BeginAccept(  (result) =>
                    {
                        try
                        {
                            invite.EndAccept(result);
                            ConferenceSession session = invite.Conversation.ConferenceSession;
                            ConferenceJoinOptions confoptions = new ConferenceJoinOptions();
                            confoptions.JoinMode = JoinMode.FromExistingTextSession;
                            // This joins through the invitation's own conversation, and the
                            // session is passed as state so the join callback can call EndJoin on
                            // it.
                            session.BeginJoin(confoptions, ConferenceJoinCompleted, invite.Conversation.ConferenceSession);
                   
                        }
                        catch (Exception ex)
                        {
                            // Call is still the null passed in on this path, so the invitation names
                            // the conference.
                            log.Error(String.Format("Failed to Accept Conference call {0}",invite.ConferenceUri),ex); 
                            base.SetAsCompleted(ex, true);
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    log.Error(String.Format("Failed to Accept Conference call {0}", invite.ConferenceUri), ex); 
                    base.SetAsCompleted(ex, true);
                }
            }

            private void ConferenceJoinCompleted(IAsyncResult result)
            {
                ConferenceSession conf = result.AsyncState as ConferenceSession;
                try
                {
                    conf.EndJoin(result);

                    //We need to create a call now
                    Call = new InstantMessagingCall(invite.Conversation);
                    IAsyncResult asyncResult = Call.BeginEstablish(this.EndEstablishConferenceCall, Call);
                }
                catch (Exception ex)
                {
                    log.Error(String.Format("Failed to Join Conference call {0}",conf.ConferenceUri),ex); 
                    base.SetAsCompleted(ex, true);
                }
            }
            private void EndEstablishConferenceCall(IAsyncResult result)
            {
                InstantMessagingCall call = result.AsyncState as InstantMessagingCall; 
                try
                {
                    call.EndEstablish(result);

                    base.SetAsCompleted(null, true);
                }
                catch (Exception ex)
                {
                    log.Error(String.Format("Failed to establish Conference call {0}",Call.CallId),ex); 
                    base.SetAsCompleted(ex, true); 
                }
            }

        }

        private class AcceptAsyncResult : AsyncResultNoResult
        {
           private Call call;

            public AcceptAsyncResult(Call call, AsyncCallback callback, object state)
                : base(callback, state)
            {
                this.call = call;
            }

            public void Process()
            {
                try
                { 
                    call.BeginAccept(  (result) =>
                    {
                        try
                        {
                            call.EndAccept(result);
                             
                            base.SetAsCompleted(null, true);
                        }
                        catch (Exception ex)
                        {

                            log.Error(String.Format("Failed to Accept call {0}",call.CallId), ex);
                            base.SetAsCompleted(ex, true);

                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    log.Error(String.Format("Failed to Accept call {0}",call.CallId), ex);
                    base.SetAsCompleted(ex, true);
                }
            }
            
        }
    }
}
