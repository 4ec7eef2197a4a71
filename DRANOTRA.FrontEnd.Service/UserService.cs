/*
 * Exposes JSON POST web operations that pass a caller's presence and call forwarding requests to a
 * chat backend over net.tcp. Each operation reads the raw Authorization header and builds a new
 * ChannelFactory and channel for the address formed from the ChatServer app setting. It then calls
 * one IChatService method and maps the response onto the front-end contracts. A result other than
 * OK becomes an HTTP 400 fault carrying the backend's FailReason. GetCallForwardingSettings is the
 * exception: it swallows every failure and returns default settings. In each operation the finally
 * block closes or aborts the factory.
 */
namespace DRANOTRA.FrontEnd.Service
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Configuration;
    using System.Linq;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Web;
    using DRANOTRA.Common.Configuration.DataContracts;
    using DRANOTRA.Common.DataContracts;
    using DRANOTRA.FrontEnd.Service.Helpers;
    using DRANOTRA.Kernel.Common.AD.Contracts;
    using System.Net.Sockets;
    using DRANOTRA.Kernel.Common.Calendar.Contracts;
    using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
    using log4net;
    using System.Reflection;
    #endregion

    /// <summary>
    /// A new instance serves each request. The class holds no instance state, only the static
    /// logger.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceContract]
    public class UserService
    {
        /// <summary>
        /// One log4net logger, named after UserService, shared by all instances.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region UserService JSON
        [OperationContract]
        [WebInvoke(UriTemplate = "getselfpresence", Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        public Contact GetSelfPresence()
        {
            // Declared outside the try so the finally block can tell how far setup got. Both null
            // means the factory was never built. A factory with a null proxy means CreateChannel
            // failed.
            IChatService chatServiceProxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                var credentials = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];

                // presenceStack
                var endpoint = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                // A new factory per request, with nothing cached between calls, so the setup cost
                // falls inside the time the stopwatch measures.
                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpoint), new SpnEndpointIdentity(string.Empty)));
                chatServiceProxy = channelFactory.CreateChannel();
                // The Authorization header value is passed to the backend unchanged; this service
                // does not decode it.
                SelfPresenceResponse response = chatServiceProxy.GetSelfPresence(credentials);
                // Any result other than OK ends the request with HTTP 400 and FailReason as the
                // body. The finally block still releases the factory.
                if (response.RequestOkay != Kernel.Common.Chat.Contracts.DataContracts.Responses.RequestResult.OK)
                    throw new WebFaultException<string>(response.FailReason, HttpStatusCode.BadRequest);

                // Null parts of the backend response are replaced: missing phone numbers become an
                // empty array and a missing job title an empty string. Each phone entry's key
                // becomes the phone type, and its value becomes both the display number and the
                // URI.
                return new Contact()
                {
                    SipUri = response.Self.Uri,
                    EmailAddress = response.Self.EmailAddress,
                    DisplayName = response.Self.DisplayName,
                    IsAllowedToShowPhoto = response.Self.IsAllowedToShowPhoto,
                    Presence = Extensions.GetPresenceFromState(response.Self.Presence),
                    WebPhotoUri = response.Self.PhotoUri,
                    PhotoHashValue = response.Self.PhotoHashValue,
                    Note = response.Self.NoteValue,
                    PhoneNumbers = response.Self.PhoneNumbers != null ? response.Self.PhoneNumbers.Select((p) => new PhoneNumber { DisplayNumber = p.Value, PhoneType = p.Key, PhoneUri = p.Value }) : new PhoneNumber[0],
                    JobTitle = response.Self.JobTitle != null ? response.Self.JobTitle : string.Empty,
                    IsEVEnabled = response.Self.IsEVEnabled
                };
            }
            finally
            {
                // A faulted channel cannot be closed cleanly, so the factory is aborted instead.
                // Close is used only when a channel exists and is not faulted.
                if (chatServiceProxy != null && ((ICommunicationObject)chatServiceProxy).State != CommunicationState.Faulted)
                {
                    channelFactory.Close();
                }
                else if (channelFactory != null)
                {
                    channelFactory.Abort();
                }
                // The elapsed time is logged at debug level whether the call returned or threw.
                sw.Stop();
                log.DebugFormat("Get self presence took {0}", sw.Elapsed.ToString());
            }
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "publishpresence", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void PublishPresence(string state)
        {
            IChatService chatServiceProxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                var credentials = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];

                // presenceStack
                var endpoint = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpoint), new SpnEndpointIdentity(string.Empty)));
                chatServiceProxy = channelFactory.CreateChannel();

                // Each request gets a new GUID as its id, and the header value goes in TicketID.
                // Info set to Availability marks this as a state change built from the posted
                // string.
                var request = new PublishPresenceRequest()
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = credentials,
                    Info = Kernel.Common.Chat.Contracts.DataContracts.Requests.PublishInfo.Availability,
                    PresenceAvailability = Extensions.GetAvailabilityFromState(state)
                };
                var response = chatServiceProxy.PublishPresence(request);
                // Same rule as the other operations: anything but OK becomes a 400 fault with the
                // backend's reason.
                if (response.RequestOkay != Kernel.Common.Chat.Contracts.DataContracts.Responses.RequestResult.OK)
                {
                    throw new WebFaultException<string>(response.FailReason, HttpStatusCode.BadRequest);
                }
            }
            finally
            {
                // Same release rule as GetSelfPresence: Close when a healthy channel exists,
                // otherwise Abort if a factory was built.
                if (chatServiceProxy != null && ((ICommunicationObject)chatServiceProxy).State != CommunicationState.Faulted)
                {
                    channelFactory.Close();
                }
                else if (channelFactory != null)
                {
                    channelFactory.Abort();
                }
                sw.Stop();
                log.DebugFormat("Publish presence {0} took {1}", state, sw.Elapsed.ToString());
            }
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "PublishNote", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void PublishNote(string note)
        {
            IChatService chatServiceProxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                var credentials = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                // presenceStack
                var endpoint = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpoint), new SpnEndpointIdentity(string.Empty)));
                chatServiceProxy = channelFactory.CreateChannel();

                // Same request type as PublishPresence, but Info is Note and NoteValue carries the
                // text, leaving PresenceAvailability unset.
                var request = new PublishPresenceRequest()
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = credentials,
                    Info = Kernel.Common.Chat.Contracts.DataContracts.Requests.PublishInfo.Note,
                    NoteValue = note
                };
                var response = chatServiceProxy.PublishPresence(request);
                if (response.RequestOkay != Kernel.Common.Chat.Contracts.DataContracts.Responses.RequestResult.OK)
                {
                    throw new WebFaultException<string>(response.FailReason, HttpStatusCode.BadRequest);
                }
            }
            finally
            {
                if (chatServiceProxy != null && ((ICommunicationObject)chatServiceProxy).State != CommunicationState.Faulted)
                {
                    channelFactory.Close();
                }
                else if (channelFactory != null)
                {
                    channelFactory.Abort();
                }
                sw.Stop();
                // The note text itself is written into the debug log along with the timing.
                log.DebugFormat("Publish Note {0} took {1}", note, sw.Elapsed.ToString());
            }
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "getcallforwarding", Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        public CallForwardingSettings GetCallForwardingSettings()
        {
            // Unlike the other operations, this one has no stopwatch and logs no timing.
            IChatService chatServiceProxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            try
            {
                var credentials = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                // presenceStack
                var endpoint = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";
                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpoint), new SpnEndpointIdentity(string.Empty)));
                chatServiceProxy = channelFactory.CreateChannel();
                CallForwardingSettingsResponse response = chatServiceProxy.GetCallFowardingSettings(credentials);
                // This fault does not reach the caller: the catch below turns it into default
                // settings, so the operation never answers with 400. In the mapping, CFType is
                // parsed by name into CallForwardingType, and a null Team or Delegates list
                // becomes an empty list.
                if (response.RequestOkay != Kernel.Common.Chat.Contracts.DataContracts.Responses.RequestResult.OK)
                    throw new WebFaultException<string>(response.FailReason, HttpStatusCode.BadRequest);

                // Adapt to service contracts.

                return new CallForwardingSettings()
                {
                    CFType = (CallForwardingType)Enum.Parse(typeof(CallForwardingType), response.CurrentCallForwardingSettings.CFType),
                    Current = response.CurrentCallForwardingSettings.Current,
                    PhoneNumbers = response.CurrentCallForwardingSettings.PhoneNumbers != null ? response.CurrentCallForwardingSettings.PhoneNumbers.Select((p) => new PhoneNumber { DisplayNumber = p.Value, PhoneType = p.Key, PhoneUri = p.Value }) : new PhoneNumber[0],
                    IsEVEnabled = response.CurrentCallForwardingSettings.IsEVEnabled,
                    IsVMEnabled = response.CurrentCallForwardingSettings.IsVMEnabled,
                    IsWorkHours = response.CurrentCallForwardingSettings.IsWorkHours,
                    Team = response.CurrentCallForwardingSettings.Team != null ? response.CurrentCallForwardingSettings.Team.AsEnumerable() : new List<string>(),
                    Delegates = response.CurrentCallForwardingSettings.Delegates != null ? response.CurrentCallForwardingSettings.Delegates.AsEnumerable() : new List<string>()
                };
            }
            catch
            {
                // Every exception lands here and yields a new CallForwardingSettings with its
                // default values: a backend result other than OK, an unknown CFType name, a
                // connection failure or a null CurrentCallForwardingSettings. The finally block
                // still runs afterwards.
                return new CallForwardingSettings(); // return default values.
            }
            finally
            {
                // Releases the factory whether the settings were returned or replaced by defaults,
                // using the same rule as the other operations.
                if (chatServiceProxy != null && ((ICommunicationObject)chatServiceProxy).State != CommunicationState.Faulted)
                {
                    channelFactory.Close();
                }
                else if (channelFactory != null)
                {
                    channelFactory.Abort();
                }
            }
        }
        #endregion
    }
}
