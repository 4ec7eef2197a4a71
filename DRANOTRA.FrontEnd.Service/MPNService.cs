/*
 * Registers a device's push channel URI for the caller. The ticket from the Authorization header
 * and the URI go first to the chat server and then, if it accepts, to the LiveData authentication
 * server. Each remote service gets its own net.tcp channel factory. The nested try/finally blocks
 * close or abort the LiveData factory first and the chat factory last, whichever step fails.
 */
using System;
using System.Configuration;
using System.Net;
using System.ServiceModel;
using System.Reflection;
using log4net;
using System.ServiceModel.Web;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using System.Diagnostics;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using System.ServiceModel.Activation;
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;

namespace DRANOTRA.FrontEnd.Service
{
    /// <summary>
    /// PerCall gives each request a new instance; only the logger is shared.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceContract]
    public class MPNService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [OperationContract]
        [WebInvoke(UriTemplate = "channeluri", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void ChannelUri(string channeluri)
        {
            IChatService access = null;
            ChannelFactory<IChatService> cf = null;
            DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService liveDataAuth = null;
            ChannelFactory<DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService> cfLiveData = null;
            // The stopwatch starts before the chat call, so the logged time covers both the chat
            // registration and the LiveData update.
            var watch = Stopwatch.StartNew();
            try
            {
                // A request without an Authorization header gives a null ticket, which is
                // forwarded to both servers as is.
                var ticket = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];

                var ep = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";

                cf = new ChannelFactory<IChatService>(new NetTcpBinding(),
                                                          new EndpointAddress(new Uri(ep), new SpnEndpointIdentity(string.Empty)));
                access = cf.CreateChannel();

                // A fresh GUID gives every request its own RequestID. new Uri(channeluri) throws
                // on a relative or malformed string before the chat server is called.
                var req = new AddChannelUriRequest
                              {
                                  RequestID = Guid.NewGuid().ToString(),
                                  TicketID = ticket,
                                  ChannelUri = new Uri(channeluri)
                              };

                var response = access.AddChannelUri(req);

                // Any result other than Success stops the method with a 400 carrying the chat
                // server's FailReason, so LiveData is never updated.
                if (response.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(response.FailReason, HttpStatusCode.BadRequest);

                try
                {
                    var liveDataEp = "net.tcp://" + ConfigurationManager.AppSettings["LiveDataAuthServer"] + "/livedataauth";

                    cfLiveData = new ChannelFactory<DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts.IAuthenticationService>(
                        new NetTcpBinding(),
                        new EndpointAddress(new Uri(liveDataEp), new SpnEndpointIdentity(string.Empty)));
                    liveDataAuth = cfLiveData.CreateChannel();

                    // If this throws, the chat server already holds the channel, so the two stores
                    // can disagree.
                    liveDataAuth.UpdateSignInInfo(ticket,channeluri);
                }
                finally
                {
                    // Close only a live, unfaulted channel's factory; abort otherwise, since
                    // closing a faulted channel throws.
                    if (liveDataAuth != null && ((ICommunicationObject)liveDataAuth).State != CommunicationState.Faulted)
                        cfLiveData.Close();
                    else if (cfLiveData != null)
                        cfLiveData.Abort();
                    // The timing is logged only once the LiveData step has run or failed. A
                    // chat-side failure leaves no log entry.
                    watch.Stop();
                    log.DebugFormat("Added channelUri to livedata DB took {0}", watch.Elapsed.ToString());
                }
            }
            finally
            {
                // Runs on every path, including a rejected chat request, and closes the chat
                // factory by the same close-or-abort rule.
                if (access != null && ((ICommunicationObject) access).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
            }
        }
    }
}
