/*
 * Relays a browser's chat actions, posted as JSON over HTTP, to a backend chat service reached
 * over net.tcp. Each operation follows one pattern: read the Authorization header, build a one-use
 * channel to the "ChatServer" host, make a single backend call, and turn a non-Success result into
 * a fault. It then closes or aborts the channel in finally and, in all but the click-to-call
 * operation, logs the elapsed time. GetIMUpdates is the only operation that returns data; it maps
 * the backend's update types onto the front-end data contracts and substitutes empty collections
 * for absent ones. The only state shared between calls is the static logger.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using DRANOTRA.Common.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
using log4net;
using IMInvitation = DRANOTRA.Common.DataContracts.IMInvitation;
using Message = DRANOTRA.Common.DataContracts.Message;
using PhoneNumber = DRANOTRA.Common.DataContracts.PhoneNumber;
using RemoteComposingState = DRANOTRA.Common.DataContracts.RemoteComposingState;
using RoleBoard = DRANOTRA.Common.DataContracts.RoleBoard;

namespace DRANOTRA.FrontEnd.Service
{
    /// <summary>
    /// Per-call WCF service: each HTTP request gets a fresh instance, so no state is kept between
    /// calls. Every operation opens its own channel to the chat server from the "ChatServer" app
    /// setting and forwards the browser's Authorization header as the ticket. A non-Success reply
    /// from the backend becomes an HTTP 400 whose body is the backend FailReason.
    /// </summary>
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class ConversationService
    {
        /// <summary>
        /// Under the default bare body style, a method with one string parameter expects the whole
        /// POST body to be that parameter as a JSON string, for example "abc", not an object
        /// wrapping it. The reply body is empty on success because the method returns void.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "setcomposingstate", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void SetComposingState(string callId)
        {
            // Started before any setup and stopped only in finally, so a request that throws while
            // reading the header or building the channel still gets a logged duration.
            var timer = Stopwatch.StartNew();

            // Both are declared outside try and stay null until assigned, so finally can tell how
            // far setup got. If the factory was never built, neither branch there runs and nothing
            // needs releasing. If the factory exists but CreateChannel threw, client is still null
            // and the factory is aborted.
            IChatService client = null;
            // The factory owns the channel it creates, so closing or aborting the factory in
            // finally also ends the channel; the channel itself is never closed directly.
            ChannelFactory<IChatService> cf = null;

            // There is no catch block. Backend faults, timeouts and the WebFaultException below
            // all leave the method after finally has run, and WCF turns them into the HTTP reply.
            try
            {
                // A missing Authorization header yields null, which is still sent as TicketID. Any
                // rejection is left to the chat server.
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                // The empty SPN identity is passed on purpose. With Windows security on the
                // default NetTcpBinding, an empty SPN lets the client fall back to NTLM instead of
                // requiring a registered service principal name. Changing it affects how the
                // channel authenticates to the chat server.
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                // A new ChannelFactory and binding are built on every request and closed, with the
                // channel, in finally. Each call therefore pays the full setup cost, and that cost
                // is included in the logged timing.
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                // CreateChannel does not connect. The proxy opens itself on its first operation,
                // so an unreachable chat server surfaces as an exception from the backend call,
                // not from this line.
                client = cf.CreateChannel();

                // This always sends State True; the endpoint has no way to clear the composing
                // flag. A request can be set to False only through code not shown here.
                var response = client.NotifyComposing(new NotifyComposingRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = authorization,
                    CallId = callId,
                    State = NotifyComposingValue.True
                });

                // The exception is thrown inside try, so the finally block still closes the
                // channel and logs the timing before WCF turns it into a 400 response.
                if (response.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(response.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                // Close is skipped on a faulted channel because Close on a faulted channel throws.
                // That exception would replace the original fault from the try block. A faulted
                // channel is aborted with its factory instead.
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                // Stopped after the close or abort above, so the logged time includes channel
                // teardown as well as setup and the call.
                timer.Stop();
                // The timer covers channel creation plus the backend round trip, not request
                // deserialization. Elapsed.ToString() uses TimeSpan format, for example
                // "00:00:00.1234567".
                log.DebugFormat("SetComposing state for call {0} took {1}", callId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Takes no parameters, so the POST body is not read and the ticket in the Authorization
        /// header is the only input. The reply is an IMUpdate serialized as JSON. Backend
        /// dictionaries keyed by call ID become lists: each entry of IncomingCalls and
        /// IncomingConferenceCalls becomes an IMInvitation whose CallId is the key and whose Caller
        /// is the value. Each CallParticipantsList entry becomes a CallParticipants whose
        /// Participants are the value's contacts mapped to Contact.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "Update", Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        public IMUpdate GetIMUpdates()
        {
            // Same setup as the other operations except that the timer starts after these
            // declarations; nothing runs between them, so the timing is unaffected.
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();

            // No catch here either, so a failure anywhere in the call or the mapping yields a
            // fault and never a partially filled IMUpdate.
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];

                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                // The cast to ICommunicationObject in finally works because WCF channel proxies
                // implement that interface alongside IChatService.
                client = cf.CreateChannel();

                // This backend operation takes the raw ticket string instead of a request object,
                // so no RequestID is generated for it.
                var serviceResponses = client.GetConversationUpdates(authorization);

                // On failure CurrentUpdates is not looked at, even if the backend filled it. On
                // success the mapping also fills display names: a message or participant with a
                // null or empty DisplayName shows its SIP URI instead, so DisplayName "" with
                // SipURI "sip:a@host" becomes "sip:a@host". For each phone number, the dictionary
                // key becomes PhoneType and the value is used for both DisplayNumber and PhoneUri.
                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);

                // The client always receives non-null collections. A null CurrentUpdates gives an
                // IMUpdate with every list empty, and each null list inside CurrentUpdates is
                // replaced by an empty one. Browser code can therefore iterate without null
                // checks.
                var result = (serviceResponses.CurrentUpdates != null)
                                 ? new IMUpdate
                                 {
                                     AcceptedCalls = serviceResponses.CurrentUpdates.AcceptedCalls ?? new List<string>(),
                                     IncomingCalls = serviceResponses.CurrentUpdates.IncomingCalls != null ? serviceResponses.CurrentUpdates.IncomingCalls.Select(kvp => new IMInvitation
                                                                                                                         {
                                                                                                                             CallId = kvp.Key,
                                                                                                                             Caller =
                                                                                                                                 kvp.Value
                                                                                                                         }).ToList() : new List<DRANOTRA.Common.DataContracts.IMInvitation>(),
                                     IncomingConferenceCalls = serviceResponses.CurrentUpdates.IncomingConferenceCalls != null ? serviceResponses.CurrentUpdates.IncomingConferenceCalls.Select(kvp => new IMInvitation
                                                                                                                         {
                                                                                                                             CallId = kvp.Key,
                                                                                                                             Caller =
                                                                                                                                 kvp.Value
                                                                                                                         }).ToList() : new List<DRANOTRA.Common.DataContracts.IMInvitation>(),
                                     TerminatedCalls = serviceResponses.CurrentUpdates.TerminatedCalls ?? new List<string>(),
                                     Messages = serviceResponses.CurrentUpdates.Messages != null ? serviceResponses.CurrentUpdates.Messages.Select(m => new Message
                                     {
                                         Call = m.Call,
                                         DisplayName = string.IsNullOrEmpty(m.DisplayName) ? m.SipURI : m.DisplayName,
                                         SipURI = m.SipURI,
                                         Received = m.Received,
                                         Content = m.Content
                                     }) : new List<Message>(),
                                     RemoteComposingStates = serviceResponses.CurrentUpdates.RemoteComposingStates != null ? serviceResponses.CurrentUpdates.RemoteComposingStates.Select(rc => new RemoteComposingState
                                                                                                                                 {
                                                                                                                                     CallId =
                                                                                                                                         rc.CallId,
                                                                                                                                     RemoteParticipantDisplayName =
                                                                                                                                         rc.RemoteParticipantDisplayName,
                                                                                                                                     ComposingState =
                                                                                                                                         rc.ComposingState
                                                                                                                                 }) : new List<RemoteComposingState>(),
                                     ParticipantList = serviceResponses.CurrentUpdates.CallParticipantsList != null ? serviceResponses.CurrentUpdates.CallParticipantsList.Select(call => new CallParticipants
                                     {
                                         CallId = call.Key,
                                         Participants = call.Value.Select(c => new Contact
                                         {
                                             SipUri = c.Uri,
                                             DisplayName = string.IsNullOrEmpty(c.DisplayName) ? c.Uri : c.DisplayName,
                                             Presence = c.Presence.GetPresenceFromState(),
                                             IsAllowedToShowPhoto = c.IsAllowedToShowPhoto,
                                             IsTagged = c.IsTagged,
                                             WebPhotoUri = c.PhotoUri,
                                             PhotoHashValue = c.PhotoHashValue,
                                             Note = c.NoteValue,
                                             EmailAddress = c.EmailAddress,
                                             JobTitle = c.JobTitle,
                                             ContactGroups = c.ContactGroups,
                                             PhoneNumbers = c.PhoneNumbers != null ? c.PhoneNumbers.Select(p => new PhoneNumber
                                                                                {
                                                                                    DisplayNumber = p.Value,
                                                                                    PhoneType = p.Key,
                                                                                    PhoneUri = p.Value
                                                                                }) : new List<PhoneNumber>().ToArray(),
                                             IconUri = c.IconUri
                                         }).ToList()
                                     }).ToList() : new List<CallParticipants>(),
                                     RoleBoards = serviceResponses.CurrentUpdates.RoleBoards != null ? serviceResponses.CurrentUpdates.RoleBoards.Select(role => new RoleBoard
                                     {
                                         CallId = role.CallId,
                                         IsConference = role.IsConference,
                                         IsLocked = role.IsLocked,
                                         Leaders = role.Leaders,
                                         Attendees = role.Attendees
                                     }) : new List<RoleBoard>(),
                                     TagNotifications = serviceResponses.CurrentUpdates.TagNotifications != null ? serviceResponses.CurrentUpdates.TagNotifications.Select(n => new TagInformation
                                     {
                                         Sender = n.Sender,
                                         PresenceStatus = n.PresenceStatus
                                     }) : new List<TagInformation>()
                                 }
                                 : new IMUpdate
                                   {
                                       AcceptedCalls = new List<string>(),
                                       IncomingCalls = new List<DRANOTRA.Common.DataContracts.IMInvitation>(),
                                       IncomingConferenceCalls = new List<DRANOTRA.Common.DataContracts.IMInvitation>(),
                                       TerminatedCalls = new List<string>(),
                                       Messages = new List<Message>(),
                                       RemoteComposingStates = new List<DRANOTRA.Common.DataContracts.RemoteComposingState>(),
                                       ParticipantList = new List<CallParticipants>(),
                                       RoleBoards = new List<DRANOTRA.Common.DataContracts.RoleBoard>(),
                                       TagNotifications = new List<TagInformation>()
                                   };
                // The result is returned before finally runs, so the close and the timing log
                // happen after the value is built but before it is serialized.
                return result;
            }
            finally
            {
                // Messages, RemoteComposingStates, RoleBoards, TagNotifications and each contact's
                // PhoneNumbers are assigned as deferred Select projections. They are evaluated
                // when the result is serialized, after this close. They read only the already
                // received response objects, so closing the channel first does not affect them.
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                // As elsewhere, the stop comes after the close so teardown is part of the measured
                // time.
                timer.Stop();
                // This line carries only the duration, with no call ID or ticket, so entries from
                // different pollers cannot be told apart in the log.
                log.DebugFormat("GetIMUpdate took {0}", timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Starts a new one-to-one conversation from a Message body. Only SipURI, as the target,
        /// and Content, as the first message, are read. Any Call, DisplayName or Received value the
        /// client sends is ignored.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "invite", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void Invite(Message message)
        {
            IChatService client = null;
            // The same release rules apply as in the other operations: a null factory means
            // nothing to release, a null or faulted client means abort.
            ChannelFactory<IChatService> cf = null;
            // Unlike the other operations, the Authorization header is read before the try block.
            // If there is no current WebOperationContext, the exception occurs before any channel
            // exists and no timing is logged.
            var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
            // Because the timer starts after the header is read, the header lookup is the one step
            // of this operation that is not part of the logged time.
            var timer = Stopwatch.StartNew();
            // sipUri starts as empty and is assigned only once inside try. If message is null, the
            // log line in finally still runs and records an empty target instead of throwing a
            // second exception.
            var sipUri = string.Empty;
            // The try covers channel setup, the read of message.SipURI and the backend call, so a
            // null message or a failed call both pass through finally.
            try
            {
                // The endpoint is rebuilt from configuration on each request, so a changed
                // "ChatServer" value is picked up by the next Invite without any state to reset.
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // Captured before the backend call so the log line names the target even when
                // InitiateImSession throws or reports failure.
                sipUri = message.SipURI;

                // Uris holds exactly one target, so this opens a one-to-one session; more
                // participants are added later through InviteParticipant. The first message
                // travels with the invitation, with an empty Call because no call ID exists yet.
                var serviceResponses = client.InitiateImSession(new InitiateImSessionRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = authorization,
                    Uris = new List<string> { message.SipURI },
                    Message = new IMMessage
                    {
                        Call = string.Empty,
                        SipURI = message.SipURI,
                        Content = message.Content,
                        Received = DateTime.Now.ToUniversalTime()
                    }
                });

                // On failure nothing is returned to the caller beyond the fault text, so the
                // browser has no call ID for the attempted session.
                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                // Close is attempted only when a channel exists and is not Faulted; every other
                // case where a factory exists ends in Abort.
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                // sipUri is the one value logged here that was captured inside try, so the message
                // records the intended target or an empty string if setup failed before the
                // capture.
                log.DebugFormat("Invite to {0} took {1}", sipUri, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Accepts a one-to-one invitation. The body is the call ID as a JSON string. No local
        /// check is made that the ID is known or pending; the backend result decides, and a
        /// rejection becomes a 400 carrying its FailReason.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "acceptincomingcall", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void AcceptIncomingCall(string callId)
        {
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();
            try
            {
                // Read inside try, unlike Invite, so a missing operation context still passes
                // through finally, where cf is null and nothing is released.
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // The RequestID is a fresh GUID string per request. A retry of the same accept
                // from the browser therefore reaches the backend with a different RequestID.
                var serviceResponses = client.AcceptImSession(new AcceptImSessionRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = authorization,
                    CallId = callId
                });

                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                // Reached both after success and after the 400 is thrown, so each accept attempt
                // is logged once whatever its outcome.
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                log.DebugFormat("Accept IM call {0} took {1}", callId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Differs from AcceptIncomingCall only in the request type and the backend method it
        /// calls. This matches the split between IncomingCalls and IncomingConferenceCalls in
        /// GetIMUpdates. Nothing here checks which of those lists the callId came from.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "acceptincomingconferencecall", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void AcceptIncomingConferenceCall(string callId)
        {
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // The backend method is chosen by which endpoint the browser posted to, not by any
                // property of the call itself.
                var serviceResponses = client.AcceptIncomingConferenceImCall(new AcceptImConferenceSessionRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = authorization,
                    CallId = callId
                });

                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                // Same release rule as the other operations; the conference path needs no extra
                // cleanup.
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                log.DebugFormat("Accept incoming Conf call {0} took {1}", callId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// This is the only decline operation in the service, and it is used with just a callId.
        /// Unlike accepting, there is no separate conference variant here.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "declineincomingcall", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void DeclineIncomingCall(string callId)
        {
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // Only the call ID and ticket are sent, so a decline carries no reason text to the
                // backend.
                var serviceResponses = client.DeclineIMInvite(new DeclineIMRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = authorization,
                    CallId = callId
                });

                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                log.DebugFormat("Decline call {0} took {1}", callId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Ends a call by ID. It is the only operation that validates its input locally before
        /// doing anything else.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "terminatecall", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void TerminateCall(string callId)
        {
            // An empty or null callId returns silently without contacting the backend or logging.
            // The browser sees success even though nothing was terminated.
            if (string.IsNullOrEmpty(callId))
                return;

            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            // The timer starts after the empty-ID guard, so a skipped request is never timed or
            // logged.
            var timer = Stopwatch.StartNew();
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // The backend alone decides whether the ticket's user may end this call; a refusal
                // comes back as a 400 with the backend's FailReason.
                var serviceResponses = client.TerminateSession(new TerminateSessionRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = authorization,
                    CallId = callId
                });

                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                // Same close-or-abort choice as elsewhere; a failed terminate still releases its
                // channel.
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                log.DebugFormat("Terminate call {0} took {1}", callId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Posts a message into an existing call. The body is a Message whose Call field names the
        /// call and whose Content is the text.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "sendmessage", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void SendMessage(Message message)
        {
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();
            try
            {
                // The ticket identifies the sender to the backend; nothing from the body is used
                // for that.
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // Only Content is forwarded. Any SipURI, DisplayName or Received value the client
                // sends in the message is ignored; the backend identifies the call by CallId and
                // the sender by the ticket.
                var serviceResponses = client.SendMessage(new SendMessageRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = authorization,
                    CallId = message.Call,
                    Message = new IMMessage
                    {
                        Content = message.Content
                    }
                });

                // A non-Success result gives a 400 whose body is the backend's FailReason, so the
                // browser can tell the message was not delivered.
                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                // Closed or aborted before the log line, so any exception the log line itself
                // raises comes after the channel is already released.
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                // message is dereferenced here in finally. If message is null, the
                // NullReferenceException thrown here replaces whatever the try block threw.
                log.DebugFormat("Send message in call {0} took {1}", message.Call, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Adds one person to an existing call. The body is a ConversationParticipant whose CallId
        /// names the call and whose SIPUri names the person to invite.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "inviteparticipant", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void InviteParticipant(ConversationParticipant participant)
        {
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                // The same factory-per-request pattern as the other operations, so inviting
                // several people means one HTTP request and one channel each.
                client = cf.CreateChannel();

                // A single participant is wrapped in a list because the backend operation accepts
                // many URIs. CallId is sent as given, with no check that it refers to a
                // conference.
                var serviceResponses = client.InviteParticipants(new InviteParticipantsRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    CallId = participant.CallId,
                    TicketID = authorization,
                    Uris = new List<string> { participant.SIPUri }
                });

                // If the backend rejects the invite, no participant change is made locally; the
                // next GetIMUpdates reflects whatever the backend holds.
                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                // participant is dereferenced in finally as well, so a null body causes a
                // NullReferenceException from the logging line.
                log.DebugFormat("Invite participant {0} in call {1} took {2}", participant.SIPUri, participant.CallId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Removes one participant from a call. It takes the same ConversationParticipant body as
        /// InviteParticipant, but sends a single Uri instead of a list.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "ejectparticipant", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void EjectParticipant(ConversationParticipant participant)
        {
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // CallId and SIPUri are forwarded as given; nothing here checks that the caller
                // leads the call or that the participant is in it.
                var serviceResponses = client.EjectParticipant(new EjectParticipantRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    CallId = participant.CallId,
                    TicketID = authorization,
                    Uri = participant.SIPUri
                });

                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                // Like the invite, this logs from participant in finally, so the participant body
                // must be present for the logging to succeed.
                log.DebugFormat("Eject participant {0} in call {1} took {2}", participant.SIPUri, participant.CallId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Promotes one participant in a call. The request shape matches EjectParticipant, a call
        /// ID plus a single URI, with only the backend method differing.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "promoteparticipant", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void PromoteParticipant(ConversationParticipant participant)
        {
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // Any effect on leaders and attendees is reported back through the RoleBoards list
                // of GetIMUpdates, not by this call, which returns nothing to the browser.
                var serviceResponses = client.PromoteParticipant(new PromoteParticipantRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    CallId = participant.CallId,
                    TicketID = authorization,
                    Uri = participant.SIPUri
                });

                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                // Logged whether or not the promotion succeeded, since the log runs in finally.
                log.DebugFormat("Promote participant {0} in call {1} took {2}", participant.SIPUri, participant.CallId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Locks a conference by call ID. The body is the call ID as a JSON string, and the request
        /// has no other fields.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "lockconference", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void LockConference(string callId)
        {
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // Whether a lock is allowed is left to the backend. The lock state reaches the
                // browser through RoleBoard.IsLocked in later updates.
                var serviceResponses = client.LockConference(new LockConferenceRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    CallId = callId,
                    TicketID = authorization
                });

                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                log.DebugFormat("Lock conference {0} took {1}", callId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Mirror of LockConference: same body, same request fields, only the request type and
        /// backend method differ.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "unlockconference", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void UnLockConference(string callId)
        {
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            var timer = Stopwatch.StartNew();
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // Sent even if the conference is not currently locked; any handling of that case
                // is up to the backend.
                var serviceResponses = client.UnLockConference(new UnLockConferenceRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    CallId = callId,
                    TicketID = authorization
                });

                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                timer.Stop();
                log.DebugFormat("Unlock conference {0} took {1}", callId, timer.Elapsed.ToString());
            }
        }

        /// <summary>
        /// This is the only operation without a Stopwatch or a log entry, so click-to-call timing
        /// does not appear in the debug log.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "callviawork", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void CallViaWork(ClickToCall c2c)
        {
            // c2c carries the callback phone number and the destination URI, which are forwarded
            // unchanged to EstablishClickToCall.
            IChatService client = null;
            ChannelFactory<IChatService> cf = null;
            try
            {
                var authorization = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var serviceUri = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                var endpointAddress = new EndpointAddress(new Uri(serviceUri), new SpnEndpointIdentity(string.Empty));
                cf = new ChannelFactory<IChatService>(new NetTcpBinding(), endpointAddress);
                client = cf.CreateChannel();

                // A fresh GUID RequestID is sent as in the other operations. Because nothing is
                // logged here, a failure is visible only as the 400 or fault returned to the
                // browser.
                var serviceResponses = client.EstablishClickToCall(new EstablishClickToCallRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = authorization,
                    CallBackPhoneNumber = c2c.CallBackPhoneNumber,
                    DestinationUri = c2c.DestinationUri
                });

                if (serviceResponses.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(serviceResponses.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                // The close-or-abort logic is the same as elsewhere, even though this operation
                // has no timer to stop afterwards.
                if (client != null && ((ICommunicationObject)client).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
            }
        }

        /// <summary>
        /// The logger is named after the declaring type through reflection, so it follows the class
        /// if it is renamed. Timing lines are written at Debug level and appear only when that
        /// level is enabled for this logger.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
