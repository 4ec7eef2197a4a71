/*
 * Relays a caller's call-forwarding choice from a JSON POST endpoint to a chat backend reached
 * over net.tcp. Every operation follows the same path: it reads the Authorization header as the
 * ticket and builds a channel factory from the ChatServer app setting. It then copies the needed
 * fields from the incoming settings into the backend contract's settings type, calls one backend
 * method, and maps a non-Okay result to HTTP 400. The forwarding mode is chosen by which backend
 * method is called, not by a field in the request. Nothing is shared between calls and no call
 * order is required, because each operation releases its own factory in finally.
 */
using DRANOTRA.Common.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace DRANOTRA.FrontEnd.Service
{
    /// <summary>
    /// PerCall gives a fresh instance per request, so no state survives between operations; every
    /// operation builds its own chat channel.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [ServiceContract]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class CallForwardingService
    {

        /// <summary>
        /// Each operation passes the caller's Authorization header to the chat backend as the
        /// ticket and only copies the fields that operation needs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json,
                    UriTemplate = "setcfdisable")]
        public void SetCFDisable(CallForwardingSettings settings)
        {
            // Both locals are declared before try so that finally can inspect them. If the factory
            // constructor throws, both stay null and finally does nothing. If CreateChannel
            // throws, only factory is set and finally aborts it.
            IChatService chatClient = null;
            ChannelFactory<IChatService> factory = null;

            // There is no catch here. Header, config, URI and backend errors all propagate
            // unchanged to WCF once finally has released the factory.
            try
            {
                // Taken from the header as is; if the header is missing the ticket is null and the
                // backend decides whether to reject it.
                string ticket = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                // The ChatServer setting must hold host[:port] only; the scheme and "/chat" path
                // are added here.
                var svcUrl = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                // A new factory is built on every call; finally closes it, and the channel with it.
                factory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(svcUrl), new SpnEndpointIdentity(string.Empty)));

                // The proxy returned here also implements ICommunicationObject, and the cast in
                // finally depends on that to read the channel state.
                chatClient = factory.CreateChannel();
                // Only TicketID and IsWorkHours are set, and every other field of the backend
                // settings keeps whatever its constructor gives it. If settings itself is null,
                // reading IsWorkHours throws NullReferenceException. The channel is then not
                // faulted, so finally closes the factory normally.
                var request = new CallForwardingSettingsRequest()
                {
                    TicketID = ticket,
                    CallForwardingSetting = new Kernel.Common.Chat.Contracts.DataContracts.CallForwardingSettings() { IsWorkHours = settings.IsWorkHours }
                };

                // If this call fails at the transport level and the channel becomes Faulted,
                // finally takes the Abort branch. A reply that only reports a failed request does
                // not fault the channel.
                var response = chatClient.CFDisable(request);
                // Any result other than Okay becomes HTTP 400 with the backend's FailReason as the
                // body. Transport errors are not caught and surface as WCF faults.
                if (response.RequestOkay != RequestResult.Okay)
                {
                    // The channel is still usable when this is thrown, so finally closes the
                    // factory gracefully rather than aborting it.
                    throw new WebFaultException<string>(response.FailReason, System.Net.HttpStatusCode.BadRequest);
                }
            }
            finally
            {
                // Closing a faulted channel throws, so a faulted channel is aborted with its factory.
                // That stops a close error from hiding the original exception.
                if (chatClient != null && (chatClient as ICommunicationObject).State != CommunicationState.Faulted)
                    factory.Close();
                else if (factory != null)
                    factory.Abort();
            }
        }


        /// <summary>
        /// Same flow as SetCFDisable; only IsWorkHours is sent.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json,
                    UriTemplate = "setcfforwardtovoicemail")]
        public void SetCFForwardToVoiceMail(CallForwardingSettings settings)
        {
            IChatService chatClient = null;
            ChannelFactory<IChatService> factory = null;

            try
            {
                // The ticket is read inside try. If WebOperationContext.Current is null, the
                // NullReferenceException still passes through finally, and because both locals are
                // null there, nothing is closed or aborted.
                string ticket = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var svcUrl = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                factory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(svcUrl), new SpnEndpointIdentity(string.Empty)));

                chatClient = factory.CreateChannel();
                // The request is built exactly as in SetCFDisable. Only the backend method called
                // below tells disabling apart from forwarding to voicemail, and Current, Delegates
                // and Team are not sent.
                var request = new CallForwardingSettingsRequest()
                {
                    TicketID = ticket,
                    CallForwardingSetting = new Kernel.Common.Chat.Contracts.DataContracts.CallForwardingSettings() { IsWorkHours = settings.IsWorkHours }
                };

                var response = chatClient.CFForwardToVoiceMail(request);
                // RequestOkay is compared with Okay alone, so every other RequestResult value maps
                // to the same 400 response.
                if (response.RequestOkay != RequestResult.Okay)
                {
                    throw new WebFaultException<string>(response.FailReason, System.Net.HttpStatusCode.BadRequest);
                }
            }
            finally
            {
                // Closing the factory also closes the channel it created, so the channel is never
                // closed separately.
                if (chatClient != null && (chatClient as ICommunicationObject).State != CommunicationState.Faulted)
                    factory.Close();
                else if (factory != null)
                    factory.Abort();
            }
        }

                /// <summary>
                /// Current carries the target number or contact; it is forwarded without any check
                /// here.
                /// </summary>
                [OperationContract]
                [WebInvoke(Method = "POST",
                            RequestFormat = WebMessageFormat.Json,
                            ResponseFormat = WebMessageFormat.Json,
                            UriTemplate = "setcfforwardtonumber")]
                public void SetCFForwardToNumber(CallForwardingSettings settings)
                {
                    IChatService chatClient = null;
                    ChannelFactory<IChatService> factory = null;

                    try
                    {
                        // The whole header value is used, including any scheme prefix in front of
                        // the credential, because nothing here splits or strips it.
                        string ticket = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                        var svcUrl = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                        factory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(svcUrl), new SpnEndpointIdentity(string.Empty)));

                        chatClient = factory.CreateChannel();
                        // Current is copied as given, so a null or empty value reaches the backend
                        // unchanged and any check on it happens there.
                        var request = new CallForwardingSettingsRequest()
                        {
                            TicketID = ticket,
                            CallForwardingSetting = new Kernel.Common.Chat.Contracts.DataContracts.CallForwardingSettings() { Current = settings.Current, IsWorkHours = settings.IsWorkHours }
                        };

                        var response = chatClient.CFForwardToNumberOrContact(request);
                        if (response.RequestOkay != RequestResult.Okay)
                        {
                            throw new WebFaultException<string>(response.FailReason, System.Net.HttpStatusCode.BadRequest);
                        }
                    }
                    finally
                    {
                        if (chatClient != null && (chatClient as ICommunicationObject).State != CommunicationState.Faulted)
                            factory.Close();
                        else if (factory != null)
                            factory.Abort();
                    }
                }


        /// <summary>
        /// Delegates must not be null, or ToList throws ArgumentNullException before the request is
        /// sent.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json,
                    UriTemplate = "setcfforwardtodelegates")]
        public void SetCFForwardToDelegates(CallForwardingSettings settings)
        {
            IChatService chatClient = null;
            ChannelFactory<IChatService> factory = null;

            try
            {
                string ticket = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var svcUrl = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                // No timeout or size limit is set here, so the default NetTcpBinding values apply
                // to this call.
                factory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(svcUrl), new SpnEndpointIdentity(string.Empty)));

                chatClient = factory.CreateChannel();
                // ToList builds a new list from Delegates. An empty collection yields an empty
                // list that is still sent, so the backend, not this method, decides what zero
                // delegates means.
                var request = new CallForwardingSettingsRequest()
                {
                    TicketID = ticket,
                    CallForwardingSetting = new Kernel.Common.Chat.Contracts.DataContracts.CallForwardingSettings()
                    {
                        Delegates = settings.Delegates.ToList(),
                        IsWorkHours = settings.IsWorkHours
                    }
                };

                var response = chatClient.CFForwardToDelegate(request);
                if (response.RequestOkay != RequestResult.Okay)
                {
                    throw new WebFaultException<string>(response.FailReason, System.Net.HttpStatusCode.BadRequest);
                }
            }
            finally
            {
                if (chatClient != null && (chatClient as ICommunicationObject).State != CommunicationState.Faulted)
                    factory.Close();
                else if (factory != null)
                    factory.Abort();
            }
        }

        /// <summary>
        /// Simultaneous ring to a number; like forward-to-number it sends Current and IsWorkHours.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json,
                    UriTemplate = "setcfsimringnumber")]
        public void SetCFSimRingNumber(CallForwardingSettings settings)
        {
            IChatService chatClient = null;
            ChannelFactory<IChatService> factory = null;

            try
            {
                string ticket = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var svcUrl = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                factory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(svcUrl), new SpnEndpointIdentity(string.Empty)));

                chatClient = factory.CreateChannel();
                // The request has the same shape as in SetCFForwardToNumber. Only the backend call
                // below separates simultaneous ring from forwarding.
                var request = new CallForwardingSettingsRequest()
                {
                    TicketID = ticket,
                    CallForwardingSetting = new Kernel.Common.Chat.Contracts.DataContracts.CallForwardingSettings() { Current = settings.Current, IsWorkHours = settings.IsWorkHours }
                };

                var response = chatClient.CFSimRingNumber(request);
                if (response.RequestOkay != RequestResult.Okay)
                {
                    throw new WebFaultException<string>(response.FailReason, System.Net.HttpStatusCode.BadRequest);
                }
            }
            finally
            {
                if (chatClient != null && (chatClient as ICommunicationObject).State != CommunicationState.Faulted)
                    factory.Close();
                else if (factory != null)
                    factory.Abort();
            }
        }

        /// <summary>
        /// Delegates must not be null; the list is copied into the backend contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json,
                    UriTemplate = "setcfsimringdelegates")]
        public void SetCFSimRingDelegates(CallForwardingSettings settings)
        {
            IChatService chatClient = null;
            ChannelFactory<IChatService> factory = null;

            try
            {
                string ticket = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var svcUrl = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                factory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(svcUrl), new SpnEndpointIdentity(string.Empty)));

                chatClient = factory.CreateChannel();
                // This body is identical to the one in SetCFForwardToDelegates. The
                // simultaneous-ring mode comes only from calling CFSimRingDelegates.
                var request = new CallForwardingSettingsRequest()
                {
                    TicketID = ticket,
                    CallForwardingSetting = new Kernel.Common.Chat.Contracts.DataContracts.CallForwardingSettings()
                    {
                        Delegates = settings.Delegates.ToList(),
                        IsWorkHours = settings.IsWorkHours
                    }
                };

                var response = chatClient.CFSimRingDelegates(request);
                if (response.RequestOkay != RequestResult.Okay)
                {
                    throw new WebFaultException<string>(response.FailReason, System.Net.HttpStatusCode.BadRequest);
                }
            }
            finally
            {
                // Example: if CFSimRingDelegates fails and leaves the channel Faulted, the first
                // test is false because of the state, and the second branch aborts the factory.
                if (chatClient != null && (chatClient as ICommunicationObject).State != CommunicationState.Faulted)
                    factory.Close();
                else if (factory != null)
                    factory.Abort();
            }
        }

        /// <summary>
        /// The route is "setcfteamring" although the method name differs. Team must not be null, or
        /// ToList throws.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json,
                    UriTemplate = "setcfteamring")]
        public void SetCFSimRingTeam(CallForwardingSettings settings)
        {
            IChatService chatClient = null;
            ChannelFactory<IChatService> factory = null;

            try
            {
                string ticket = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                var svcUrl = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                factory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(svcUrl), new SpnEndpointIdentity(string.Empty)));

                chatClient = factory.CreateChannel();
                // Only Team and IsWorkHours are sent, and Delegates and Current stay unset even if
                // the caller filled them. A null Team throws after CreateChannel but before any
                // backend call, so finally finds a channel that is not faulted and closes the
                // factory.
                var request = new CallForwardingSettingsRequest()
                {
                    TicketID = ticket,
                    CallForwardingSetting = new Kernel.Common.Chat.Contracts.DataContracts.CallForwardingSettings()
                    {
                        Team = settings.Team.ToList(),
                        IsWorkHours = settings.IsWorkHours
                    }
                };

                var response = chatClient.CFSimRingTeam(request);
                if (response.RequestOkay != RequestResult.Okay)
                {
                    throw new WebFaultException<string>(response.FailReason, System.Net.HttpStatusCode.BadRequest);
                }
            }
            finally
            {
                if (chatClient != null && (chatClient as ICommunicationObject).State != CommunicationState.Faulted)
                    factory.Close();
                else if (factory != null)
                    factory.Abort();
            }
        }
    }
}
