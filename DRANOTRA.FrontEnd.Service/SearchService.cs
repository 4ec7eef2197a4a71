/*
 * Searches the directory for contacts matching a query and adds presence and profile data from the
 * chat server to each match. SearchContacts calls the ADSearchServer endpoint and turns any
 * failure there into a 400. It then passes the found URIs, with the caller's Authorization ticket,
 * to GetPresenceOnContactFromQuery. That helper queries the chat server and maps each returned
 * entry into a Contact. Each step opens its own net.tcp channel, closes or aborts it in a finally
 * block, and logs its timing on every path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using DRANOTRA.Common.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
using ProfileContracts = DRANOTRA.Common.DataContracts;
using System.Diagnostics;
using log4net;
using System.Reflection;
using AdContracts = DRANOTRA.Kernel.Common.AD.Contracts;

namespace DRANOTRA.FrontEnd.Service
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceContract]
    public class SearchService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [OperationContract]
        [WebInvoke(UriTemplate = "searchcontacts", Method = "POST", RequestFormat = WebMessageFormat.Json,ResponseFormat = WebMessageFormat.Json)]
        public IEnumerable<Contact> SearchContacts(string query)
        {
            DRANOTRA.Kernel.Common.AD.Contracts.ISearchService access = null;
            ChannelFactory<AdContracts.ISearchService> adCf = null;
            DRANOTRA.Kernel.Common.AD.Contracts.SearchResponse response = null;
            Exception exception = null;
            // Read outside the try so both the timing log and the presence query can use it. The
            // directory search itself is not sent the ticket.
            var ticketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
            var watch = Stopwatch.StartNew();
            try
            {
                var ep = "net.tcp://" + ConfigurationManager.AppSettings["ADSearchServer"] + "/search";


                adCf = new
                               ChannelFactory<AdContracts.ISearchService>(new NetTcpBinding(),
                                                                         new EndpointAddress(new Uri(ep),
                                                                                             new SpnEndpointIdentity(string.Empty)));
                access = adCf.CreateChannel();

                response = access.SearchUser(query);
            }
            catch (Exception e)
            {
                exception = e;
            }
            finally
            {
                if (access != null && ((ICommunicationObject) access).State != CommunicationState.Faulted)
                    adCf.Close();
                else if (adCf != null)
                    adCf.Abort();

                // Unlike the authentication operations, this logs the timing for failed searches
                // as well.
                watch.Stop();
                log.DebugFormat("Searching AD on behalf of {0} for {1} took {2}", ticketId, query, watch.Elapsed.ToString());
            }


            // The caught exception's message text becomes the fault body.
            if (exception != null)
                throw new WebFaultException<string>(exception.Message, HttpStatusCode.BadRequest);

            // An empty directory result returns an empty array with no chat call, so a presence
            // query is never sent with no URIs.
            return response.Contacts.Count() == 0
                       ? new Contact[] { }
                       : GetPresenceOnContactFromQuery(ticketId, response.Contacts.Select(u => u.Uri).ToList());
        }

        /// <summary>
        /// Fetches presence and profile data for the given SIP URIs, under the caller's ticket.
        /// Returns one Contact per entry the chat server sends back, which may differ from the
        /// number of URIs asked for.
        /// </summary>
        private static IEnumerable<Contact> GetPresenceOnContactFromQuery(string ticketId, List<string> uris)
        {
            IChatService chat = null;
            ChannelFactory<IChatService> cf = null;
            // Filled only after the chat call succeeds. If mapping throws part way, the partial
            // list is dropped along with the exception.
            var result = new List<Contact>();
            var watch = Stopwatch.StartNew();
            // Built before the try, so a new RequestID is generated even if the channel cannot be
            // opened.
            var req = new QueryPresenceExplicitRequest
                                        {
                                            RequestID = Guid.NewGuid().ToString(),
                                            TicketID = ticketId,
                                            Uris = uris
                                        };
            try
            {
                var chatEp = "net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + "/chat";

                cf = new ChannelFactory<IChatService>(new NetTcpBinding(),
                          new EndpointAddress(new Uri(chatEp), new SpnEndpointIdentity(string.Empty)));
                chat = cf.CreateChannel();

                var response = chat.QueryPresenceExplicit(req);

                // A failed query becomes a 400 with the chat server's reason, and this
                // WebFaultException passes through SearchContacts unchanged.
                if (response.RequestOkay != RequestResult.Success)
                    throw new WebFaultException<string>(response.FailReason, HttpStatusCode.BadRequest);

                // The output follows the chat response, not the input list, so a URI the chat
                // server leaves out simply gets no Contact.
                foreach (var u in response.SearchContactsResult)
                {
                    // DisplayName falls back to the URI when it is null or empty, so an unnamed
                    // contact shows as its SIP URI. Presence is converted from the chat state by
                    // GetPresenceFromState. Each phone entry's key becomes PhoneType, and its
                    // value fills both DisplayNumber and PhoneUri. A null phone map gives an empty
                    // array, never null.
                    result.Add(

                        new Contact
                        {
                            SipUri = u.Uri,
                            DisplayName = string.IsNullOrEmpty(u.DisplayName) ? u.Uri : u.DisplayName,
                            Presence = u.Presence.GetPresenceFromState(),
                            IsAllowedToShowPhoto = u.IsAllowedToShowPhoto,
                            WebPhotoUri = u.PhotoUri,
                            IsTagged = u.IsTagged,
                            PhotoHashValue = u.PhotoHashValue,
                            Note = u.NoteValue,
                            EmailAddress = u.EmailAddress,
                            JobTitle = u.JobTitle,
                            ContactGroups = u.ContactGroups,
                            PhoneNumbers = u.PhoneNumbers != null ?  u.PhoneNumbers.Select( p => new ProfileContracts.PhoneNumber { DisplayNumber = p.Value, PhoneType = p.Key, PhoneUri = p.Value}).ToArray(): new ProfileContracts.PhoneNumber[] { },
                            IconUri = u.IconUri

                        }
                        );
                }
            }
            finally
            {
                if (chat != null && ((ICommunicationObject) chat).State != CommunicationState.Faulted)
                    cf.Close();
                else if (cf != null)
                    cf.Abort();
                // The timing log runs in finally, so failed lookups are logged too.
                watch.Stop();
                // uris.Count is the number of URIs asked for, not the number of contacts returned.
                log.DebugFormat("Get Presence explicit on behalf of {0} for {1} users took {2}", ticketId, uris.Count, watch.Elapsed.ToString());
            }
            return result;
        }
    }
}
