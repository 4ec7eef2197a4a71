/*
 * Signs a client in and out over HTTP POST by coordinating three backend services reached over
 * net.tcp: a directory credential check, the chat server, and a LiveData sign-in store. SignInAs
 * reads credentials and device data from the request and rejects unsupported devices. It then
 * checks the password against the directory, opens a chat session with the requested availability,
 * registers that session's ticket with LiveData, and returns the ticket ID. SignOut takes the
 * ticket from the Authorization header and ends it first on the chat server, then in LiveData.
 * Each call builds its own channel factories and closes or aborts them in finally blocks, and only
 * the static logger is shared between requests.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using DRANOTRA.Common.DataContracts;
using DRANOTRA.FrontEnd.Service.Helpers;
using DRANOTRA.Kernel.Common.Chat.Contracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using System.Diagnostics;
using log4net;
using System.Reflection;
using AdContracts = DRANOTRA.Kernel.Common.AD.Contracts;
using DRANOTRA.Common.Configuration.DataContracts;

namespace DRANOTRA.FrontEnd.Service
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class AuthenticationService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [OperationContract]
        [WebInvoke(UriTemplate = "signin", Method = "POST", RequestFormat = WebMessageFormat.Json,ResponseFormat = WebMessageFormat.Json)]
        public string SignInAs(string state)
        {
            IChatService chat = null;
            ChannelFactory<IChatService> cfChat = null;
            DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService liveDataAuth = null;
            ChannelFactory<DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService> cfLiveData = null;
            DRANOTRA.Kernel.Common.AD.Contracts.IAuthenticationService adAuth = null;
            ChannelFactory<AdContracts.IAuthenticationService> cf = null;
            // Started before decoding and the device check, so the logged directory time includes
            // those steps too. If Decode or the device check throws, the inner finally is never
            // entered and nothing is logged.
            var adWatch = Stopwatch.StartNew();
            try
            {

                string domain;
                string userName;
                string password;
                string deviceUniqueId;
                string deviceVersion;
                DeviceType deviceType;

                // Fills all six values from the current request context. The state argument comes
                // from the request body and is not among them.
                AuthenticationHelper.Decode(WebOperationContext.Current, out domain, out userName, out password, out deviceType,
                                            out deviceUniqueId,out deviceVersion);

                var caps = new Capability
                {
                    DeviceCapabilities = Capabilities.SupportedDevices,
                    ServerCapabilities = Capabilities.SupportedServiceCapabilities
                };

                // Unsupported devices are rejected before any backend call, so no directory or
                // chat traffic is made for them.
                if (!caps.DeviceCapabilities.Contains(deviceType))
                {
                    // The device type appears in the 400 message body by its enum name.
                    throw new WebFaultException<string>(
                        string.Format("Device {0} is not supported", deviceType.ToString()), HttpStatusCode.BadRequest);
                }

                try
                {
                    // authenticate against AD

                    var ep = "net.tcp://" + ConfigurationManager.AppSettings["ADAuthenticationServer"] + "/authentication";
                    
                    cf = new ChannelFactory<AdContracts.IAuthenticationService>(new NetTcpBinding(),
                                                                           new EndpointAddress(new Uri(ep), new SpnEndpointIdentity(string.Empty)));
                    adAuth = cf.CreateChannel();

                    // If this call throws instead of returning false, adWatch is still set, so the
                    // finally block logs the timing before the exception leaves the method.
                    var success = adAuth.AuthenticateAgainstAD(userName, domain, password);

                    if (!success)
                    {
                        // The watch is nulled so the finally block skips the timing log on a
                        // failed sign-in. Only successful checks are logged.
                        adWatch.Stop();
                        adWatch = null;
                        throw new WebFaultException<string>(
                            string.Format("{0} is not authorized against Active Directory. Please check your credentials", userName),
                            HttpStatusCode.Unauthorized);
                    }
                }
                finally
                {
                    // A faulted channel throws on Close, which would hide the original exception.
                    // Such channels are aborted with their factory instead.
                    if (adAuth != null && ((ICommunicationObject) adAuth).State != CommunicationState.Faulted)
                        cf.Close();
                    else if (cf != null)
                        cf.Abort();
                    if (adWatch != null)
                    {
                        adWatch.Stop();
                        log.DebugFormat("Authentication against AD for {0} took {1}", userName, adWatch.Elapsed.ToString());
                    }
                }
                // Times only the chat step. It is stopped and logged only after the session
                // succeeds, so a failed session leaves no timing entry.
                var chatWatch = Stopwatch.StartNew();
                var chatEp = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";

                cfChat = new ChannelFactory<IChatService>(new NetTcpBinding(),
                          new EndpointAddress(new Uri(chatEp), new SpnEndpointIdentity(string.Empty)));
                chat = cfChat.CreateChannel();

                // The state string from the request body becomes the availability the session
                // starts with.
                var availability = state.GetAvailabilityFromState();

                // TicketIdInformation joins domain and device ID with no separator, so domain CORP
                // and device ID 42 give CORP42. RequestID is a fresh GUID on each sign-in.
                var req = new InitiateSessionAsRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    UserName = userName,
                    TicketIdInformation = domain + deviceUniqueId,
                    DeviceType = deviceType.ToString(),
                    Availability =  availability
                };

                var sessionResponse = chat.InitiateSessionAs(req);

                // A failed session is reported as 400 with the chat service's reason. LiveData is
                // never told about it.
                if (sessionResponse.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(sessionResponse.FailReason, HttpStatusCode.BadRequest);

                chatWatch.Stop();
                log.DebugFormat("Signin {0} as {1} took {2}", userName, state, chatWatch.Elapsed.ToString());

                var watch = Stopwatch.StartNew();

                try
                {
                    // The endpoint comes from the LiveDataAuthServer setting. SignInUser receives
                    // the SIP URI and ticket ID from the chat response, plus the device ID, type
                    // and version decoded from the request.
                    var liveDataEp = "net.tcp://" + ConfigurationManager.AppSettings["LiveDataAuthServer"] + "/livedataauth";

                    cfLiveData = new ChannelFactory<DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService>(new NetTcpBinding(),
                                                                           new EndpointAddress(new Uri(liveDataEp), new SpnEndpointIdentity(string.Empty)));
                    liveDataAuth = cfLiveData.CreateChannel();

                    // This runs only after the chat session exists. If it throws, the session
                    // stays open on the chat server and the caller gets no ticket.
                    liveDataAuth.SignInUser(sessionResponse.SipURI, deviceUniqueId, deviceType, sessionResponse.Ticket.ID, null, deviceVersion);
                    watch.Stop();
                    log.DebugFormat("Added {0} to LiveData DB took {1}", sessionResponse.Ticket.ID, watch.Elapsed.ToString());
                }
                finally
                {
                    if (liveDataAuth != null && ((ICommunicationObject)liveDataAuth).State != CommunicationState.Faulted)
                        cfLiveData.Close();
                    else if (cfLiveData != null)
                        cfLiveData.Abort();
                }
                // Reached only after the LiveData sign-in returns, so any ticket handed back has
                // been passed to both the chat server and LiveData.
                return sessionResponse.Ticket.ID;
            }
            finally
            {
                // The chat channel stays open through the LiveData step and is closed last, on
                // every path.
                if (chat != null && ((ICommunicationObject) chat).State != CommunicationState.Faulted)
                    cfChat.Close();
                else if (cfChat != null)
                    cfChat.Abort();
            }
        }
        [OperationContract]
        [WebInvoke(UriTemplate = "signout", Method = "POST")]
        public void SignOut()
        {
            IChatService chat = null;
            ChannelFactory<IChatService> cfChat = null;
            DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService liveDataAuth = null;
            ChannelFactory<DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService> cfLiveData = null;
            Exception exception = null;
            var watch = Stopwatch.StartNew();
            // Declared outside the try so the timing log in the finally block can name the ticket.
            // It stays empty if reading the header throws.
            string ticket = string.Empty;
            try
            {
                // The Authorization header value is used as the ticket ID and passed unchanged to
                // both backends.
                var ticketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                ticket = ticketId;

                var chatEp = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";

                cfChat = new ChannelFactory<IChatService>(new NetTcpBinding(),
                          new EndpointAddress(new Uri(chatEp), new SpnEndpointIdentity(string.Empty)));
                 chat = cfChat.CreateChannel();

                // The chat session is ended before LiveData is called. If this call throws, the
                // LiveData sign-out is skipped entirely.
                chat.SignOut(ticketId);

                try
                {
                    var liveDataEp = "net.tcp://" + ConfigurationManager.AppSettings["LiveDataAuthServer"] + "/livedataauth";

                    cfLiveData = new ChannelFactory<DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService>(
                        new NetTcpBinding(),
                        new EndpointAddress(new Uri(liveDataEp), new SpnEndpointIdentity(string.Empty)));
                    liveDataAuth = cfLiveData.CreateChannel();
                    liveDataAuth.SignOutUser(ticketId);
                }
                finally
                {
                    if (liveDataAuth != null && ((ICommunicationObject) liveDataAuth).State != CommunicationState.Faulted)
                        cfLiveData.Close();
                    else if (cfLiveData != null)
                        cfLiveData.Abort();
                }
            }
            catch (Exception e)
            {
                watch.Stop();
                // Nulling the watch suppresses the timing log for failed sign-outs.
                watch = null;
                exception = e;
            }
            finally
            {
                if (chat != null && ((ICommunicationObject) chat).State != CommunicationState.Faulted)
                    cfChat.Close();
                else if (cfChat != null)
                    cfChat.Abort();

                if (watch != null)
                {
                    watch.Stop();
                    log.DebugFormat("signout {0} took {1}", ticket, watch.Elapsed.ToString());
                }
            }

            // The rethrow happens after the finally block, so cleanup is complete first. Every
            // failure maps to 400, whatever its cause.
            if (exception != null)
                throw new WebFaultException<string>(exception.Message, HttpStatusCode.BadRequest);
        }

    }
}
