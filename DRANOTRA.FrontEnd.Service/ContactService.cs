/*
 * Exposes contact and contact-group operations as JSON POST endpoints and forwards each one to a
 * chat back end over net.tcp, translating between the client's data contracts and the back end's
 * request and response types. Every operation follows the same path: read the Authorization header
 * as the ticket, build the endpoint from the ChatServer app setting, create a channel factory and
 * channel, send one request, turn any result other than Ok into an HTTP 400 carrying the back
 * end's fail reason, and map the reply. In the finally block the factory is closed when the
 * channel is usable and aborted otherwise, and most operations then log against a token from
 * MaskTicket rather than the ticket. Instances are created per call and share only the static
 * logger, so no state carries from one request to the next.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using log4net;
using DRANOTRA.Common.Configuration.DataContracts;
using DRANOTRA.Common.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using System.ServiceModel.Activation;
using Extensions = DRANOTRA.Common.DataContracts.Extensions;

namespace DRANOTRA.FrontEnd.Service
{
    /// <summary>
    /// Front end service used as a proxy to the back-end
    /// </summary>
    [ServiceContract]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class ContactService
    {
        /// <summary>
        /// There is one logger per class, shared by every per-call instance.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns a short, non-reversible token for a ticket so it can be correlated in logs without being exposed.
        /// </summary>
        private static string MaskTicket(string ticketId)
        {
            // A null or empty ticket logs as an empty token instead of a hash.
            if (string.IsNullOrEmpty(ticketId))
                return string.Empty;

            // Only the first 4 bytes of the SHA-256 hash are kept and written as 8 hex characters
            // with the dashes removed. For example, bytes 1A-2B-3C-4D become "1A2B3C4D". The same
            // ticket always yields the same token, so calls can be correlated in logs, but the
            // ticket itself cannot be recovered.
            using (var sha = SHA256.Create())
            {
                // The hash is taken over the UTF-8 bytes of the exact header text, so the same
                // ticket sent with different case or spacing gives a different token.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ticketId));
                // Four bytes allow 2^32, about 4.29 billion, distinct tokens. That is enough to
                // tell concurrent tickets apart in a log, though two different tickets can share a
                // token.
                return BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty);
            }
        }

        #region IContactServices

        /// <summary>
        /// The back end's groups are reduced to just an id and a name for the client. ToArray runs
        /// the mapping before finally closes the channel.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "groups", Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        public IEnumerable<ContactGroup> GetContactGroups()
        {
            // Both start null so the finally block can tell how far setup got. With no factory,
            // nothing is closed or aborted. With a factory but no channel, the factory is aborted.
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;

            // Started before the try block, so the logged time covers reading configuration,
            // building the channel and the round trip, and it is logged even when the call fails.
            var stopwatch = Stopwatch.StartNew();
            // This starts empty so the log line in finally still works if the call fails before
            // the ticket is masked.
            string maskedTicket = string.Empty;

            try
            {
                // The Authorization header value is passed to the back end unchanged as the
                // ticket. It is null when the header is absent.
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                // Masking happens right after the header is read, so the log line in finally only
                // sees the token. If reading the header throws, the empty default is logged
                // instead.
                maskedTicket = MaskTicket(TicketId);
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                // A fresh factory and channel are built on every call, using default NetTcpBinding
                // settings and an SPN identity built from an empty string.
                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                // CreateChannel only builds the proxy. The connection opens on the first call made
                // through it, so network and security failures surface at the back-end call below,
                // where a communication failure can leave the channel faulted for finally to
                // abort.
                proxy = channelFactory.CreateChannel();

                // The raw ticket, not the masked token, is what the back end receives. A missing
                // header is sent as null.
                var liResponse = proxy.GetGroups(TicketId);
                // Any result other than Ok becomes an HTTP 400 whose body is the back end's
                // FailReason text.
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);

                // A null Groups list makes Select throw ArgumentNullException, which leaves
                // through finally like any other failure. An empty list gives the client an empty
                // array. For example, back-end groups 3 "Team" and 7 "Family" become two entries
                // that carry only Id and Name.
                return liResponse.Groups.Select(liGroup => new ContactGroup
                                                            {
                                                                Id = liGroup.GroupID,
                                                                Name = liGroup.Name
                                                            }).ToArray();
            }
            finally
            {
                // Calling Close on a faulted channel throws. That exception would replace the one
                // already leaving the try block, so a faulted channel is aborted with its factory
                // and the original fault reaches the caller.
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                stopwatch.Stop();
                // Because this runs in finally, the line is written for successful and failed
                // calls alike. Elapsed prints as a TimeSpan, for example 00:00:00.2500000 for a
                // quarter second.
                log.DebugFormat("Get Groups for {0} took {1}", maskedTicket, stopwatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Returns the full contact records of one group. No BodyStyle is set, so the JSON body is
        /// read as the bare groupId string, which is parsed to int before the request is built.
        /// Each back-end phone entry is a key and value pair. The key becomes the phone type, and
        /// the value fills both the display number and the phone URI, so an entry (Work, tel:+100)
        /// yields a number whose display text and URI are both tel:+100. A null phone collection
        /// maps to an empty array.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "contactsingroup", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public IEnumerable<Contact> GetContactsInGroup(string groupId)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;

            var stopwatch = Stopwatch.StartNew();
            // This stays empty until masking succeeds, so a failure before that logs an empty
            // token next to the group id.
            string maskedTicket = string.Empty;

            try
            {
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                maskedTicket = MaskTicket(TicketId);
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                // int.Parse throws on a null, non-numeric or out-of-range groupId. That happens
                // after the channel is created, so finally still closes it.
                var liRequest = new GetContactinGroupRequest {TicketID = TicketId, GroupId = int.Parse(groupId)};
                // Unlike the group and contact edits below, this lookup request carries no
                // RequestID, only the raw ticket and the parsed group id.
                var liResponse = proxy.GetContactsInGroup(liRequest);

                // A non-Ok result is reported before the contact list is examined, so a failed
                // lookup never reaches the empty-list return below.
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);

                // Both a null list and an empty list from the back end give the client an empty
                // array.
                if (liResponse.ContactsFromGroup == null || liResponse.ContactsFromGroup.Count == 0)
                    return new Contact[0];

                // The back-end contacts are mapped one to one. A contact with no display name
                // shows its URI instead.
                return liResponse.ContactsFromGroup.Select(contact => new Contact
                                                                      {
                                                                          SipUri = contact.Uri,
                                                                          DisplayName =
                                                                              string.IsNullOrEmpty(contact.DisplayName)
                                                                                  ? contact.Uri
                                                                                  : contact.DisplayName,
                                                                          Presence = contact.Presence.GetPresenceFromState(),
                                                                          IsAllowedToShowPhoto = contact.IsAllowedToShowPhoto,
                                                                          WebPhotoUri = contact.PhotoUri,
                                                                          PhotoHashValue = contact.PhotoHashValue,
                                                                          IsTagged = contact.IsTagged,
                                                                          Note = contact.NoteValue,
                                                                          EmailAddress = contact.EmailAddress,
                                                                          JobTitle = contact.JobTitle,
                                                                          ContactGroups = contact.ContactGroups,
                                                                          PhoneNumbers = contact.PhoneNumbers != null ? contact.PhoneNumbers.Select(p => new PhoneNumber()
                                                                                                                                                    {
                                                                                                                                                        DisplayNumber = p.Value,
                                                                                                                                                        PhoneType = p.Key,
                                                                                                                                                        PhoneUri = p.Value
                                                                                                                                                    }).ToArray() : new List<PhoneNumber>().ToArray(), IconUri = contact.IconUri
                                                                      });
            }
            finally
            {
                // When int.Parse fails, the channel exists but has made no call and is not
                // faulted, so this branch closes the factory normally.
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                stopwatch.Stop();
                // groupId is logged as the raw string received, so a value that failed to parse
                // still appears here exactly as sent.
                log.DebugFormat("Get Contacts in group {0} for {1} took {2}", groupId, maskedTicket, stopwatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Creates a group from a name alone. groupName reaches the back end exactly as posted,
        /// with no trimming or empty check, and it is also written to the debug log.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "addgroup", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void AddGroup(string groupName)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;

            var stopwatch = Stopwatch.StartNew();
            string maskedTicket = string.Empty;

            try
            {
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                maskedTicket = MaskTicket(TicketId);
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                // Every request carries a new GUID as its RequestID, so two identical calls are
                // never sent with the same id.
                var liRequest = new AddContactGroupRequest
                                {
                                    RequestID = Guid.NewGuid().ToString(),
                                    TicketID = TicketId,
                                    Group = new LIContactGroup { Name = groupName }
                                };

                // Nothing from a successful response is used. The method returns no body, and only
                // a non-Ok result changes what the client sees.
                var liResponse = proxy.AddContactGroup(liRequest);
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                stopwatch.Stop();
                log.DebugFormat("Add group {0} for {1} took {2}", groupName, maskedTicket, stopwatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Deletes the group with the given id. The id is parsed inside the request initializer, so
        /// a value such as abc throws FormatException after the channel exists. That exception
        /// leaves as a plain exception, not as the 400 WebFaultException used for back-end
        /// rejections.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "deletegroup", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void DeleteGroup(string groupId)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;

            var stopwatch = Stopwatch.StartNew();
            string maskedTicket = string.Empty;

            try
            {
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                maskedTicket = MaskTicket(TicketId);
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                var liRequest = new DeleteContactGroupRequest
                                {
                                    RequestID = Guid.NewGuid().ToString(),
                                    TicketID = TicketId,
                                    Id = int.Parse(groupId)
                                };

                var liResponse = proxy.DeleteContactGroup(liRequest);
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                stopwatch.Stop();
                // As in GetContactsInGroup, the id is logged as the text received, not as the
                // parsed number.
                log.DebugFormat("Delete group {0} for {1} took {2}", groupId, maskedTicket, stopwatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Sends the client's Id and Name together in one LIContactGroup, so the group to change
        /// and its new name travel in a single request to UpdateContactGroup.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "updategroup", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void UpdateGroup(ContactGroup group)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            var stopwatch = Stopwatch.StartNew();
            string maskedTicket = string.Empty;

            try
            {
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                maskedTicket = MaskTicket(TicketId);
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";
                
                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                var liRequest = new UpdateContactGroupRequest
                                {
                                    RequestID = Guid.NewGuid().ToString(),
                                    TicketID = TicketId,
                                    Group = new LIContactGroup { GroupID = group.Id, Name = group.Name }
                                };

                var liResponse = proxy.UpdateContactGroup(liRequest);
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                stopwatch.Stop();
                // Unlike the contact calls, group updates log the group id, which is read here
                // from the parameter.
                log.DebugFormat("Update group {0} for {1} took {2}", group.Id, maskedTicket, stopwatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Only SipUri and GroupId are read from the query. The contact is sent with just its URI
        /// and a single group set, so no display name or other details go with it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "addcontacttogroup", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void AddContactToGroup(ContactQuery query)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            var stopwatch = Stopwatch.StartNew();
            string maskedTicket= string.Empty;

            try
            {
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                maskedTicket = MaskTicket(TicketId);
                
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                // The group id goes both into the contact's group list and onto the request
                // itself.
                var liRequest = new AddContactRequest
                                {
                                    RequestID = Guid.NewGuid().ToString(),
                                    TicketID = TicketId,
                                    Contact = new LIContact { Uri = query.SipUri, ContactGroups = new List<int> { query.GroupId } },
                                    GroupId = query.GroupId
                                };

                var liResponse = proxy.AddContact(liRequest);
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                stopwatch.Stop();
                // Neither the contact URI nor the group id is logged here, only the masked token
                // and the time. The group operations, by contrast, log their id or name.
                log.DebugFormat("Add Contact to group for {0} took {1}", maskedTicket, stopwatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Takes the same ContactQuery as AddContactToGroup but goes through the back end's
        /// UpdateContact instead of a delete call. The group to leave is given as the only entry in
        /// ContactGroups.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "removecontactfromgroup", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void RemoveContactFromGroup(ContactQuery query)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            var stopwatch = Stopwatch.StartNew();
            string maskedTicket= string.Empty;

            try
            {
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                maskedTicket = MaskTicket(TicketId);
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                // The same UpdateContact call serves other purposes too. The
                // RemoveContactFromgroup action is what makes this one a removal from the given
                // group.
                var liRequest = new UpdateContactRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = TicketId,
                    Contact = new LIContact { Uri = query.SipUri, ContactGroups = new List<int> { query.GroupId } },
                    UpdateAction = UpdateContactType.RemoveContactFromgroup
                };

                var liResponse = proxy.UpdateContact(liRequest);
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                stopwatch.Stop();
                log.DebugFormat("Remove Contact from group for {0} took {1}", maskedTicket, stopwatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Sends the same contact shape as RemoveContactFromGroup through the same back-end call
        /// and differs only in leaving UpdateAction unset. The route is spelled UpdateContact in
        /// mixed case, unlike the lower-case templates of the other operations.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "UpdateContact", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void UpdateContact(ContactQuery query)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            var stopwatch = Stopwatch.StartNew();
            string maskedTicket= string.Empty;

            try
            {
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                maskedTicket = MaskTicket(TicketId);
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                // No UpdateAction is set here, so the request carries that property's default
                // value.
                var liRequest = new UpdateContactRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = TicketId,
                    Contact = new LIContact { Uri = query.SipUri, ContactGroups = new List<int> { query.GroupId } },
                };

                var liResponse = proxy.UpdateContact(liRequest);
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                stopwatch.Stop();
                log.DebugFormat("Update Contact for {0} took {1}", maskedTicket, stopwatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Deletes a contact by its SIP URI. The posted string goes into the request unchanged,
        /// with no parsing and no group involved.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "deletecontact", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void DeleteContact(string contactSip)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            var stopwatch = Stopwatch.StartNew();
            string maskedTicket = string.Empty;

            try
            {
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                maskedTicket = MaskTicket(TicketId);
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                var liRequest = new DeleteContactRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = TicketId,
                    Uri = contactSip
                };

                var liResponse = proxy.DeleteContact(liRequest);
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                stopwatch.Stop();
                log.DebugFormat("Delete Contact for {0} took {1}", maskedTicket, stopwatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Unlike the group and contact calls above, tagging is neither timed nor logged.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "tagcontact", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void TagContact(string contactSip)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;

            try
            {
                // The ticket is read here but never masked, because this method writes no log
                // line.
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];

                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                // Tag = true marks the contact as tagged. Untagging uses the same back-end call
                // with Tag = false.
                var liRequest = new TaggingRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = TicketId,
                    Tag = true,
                    Contact = new LIContact { Uri = contactSip },
                };


                // A non-Ok result still becomes a 400, the same as in the logged operations.
                var liResponse = proxy.TagContact(liRequest);
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                // Only cleanup runs here. There is no stopwatch to stop and nothing is logged, so
                // a failed tag leaves no debug line from this class.
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();
            }
        }

        /// <summary>
        /// Sends Tag = false for the given contact. Apart from that flag and the route, the request
        /// and the cleanup match TagContact, and this method is likewise neither timed nor logged.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "untagcontact", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public void UntagContact(string contactSip)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;

            try
            {
                var TicketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];

                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";

                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();

                var liRequest = new TaggingRequest
                {
                    RequestID = Guid.NewGuid().ToString(),
                    TicketID = TicketId,
                    Tag = false,
                    Contact = new LIContact { Uri = contactSip},
                };

                // The back end has no separate untag operation. This is TagContact with Tag =
                // false.
                var liResponse = proxy.TagContact(liRequest);
                if (liResponse.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(liResponse.FailReason, HttpStatusCode.BadRequest);
            }
            finally
            {
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();
            }   
        }

        

        /// <summary>
        /// Looks up presence for a batch of SIP URIs in one back-end request and returns a map from
        /// URI to presence. For example, if three URIs are posted and the back end answers with two
        /// contacts, the dictionary has two keys. The third URI is absent rather than mapped to
        /// null.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getuserpresences", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public Dictionary<string, Presence?> GetUserPresences(IEnumerable<string> sipUris)
        {
            IChatService proxy = null;
            ChannelFactory<IChatService> channelFactory = null;
            // The dictionary is filled only inside the try block and returned after it, so the
            // client gets it only when the whole loop completes.
            var presenceDictionary = new Dictionary<string, Presence?>();

            // The ticket and request are prepared before the try block. A null sipUris therefore
            // throws from ToList before any channel exists, and nothing is logged.
            var ticketId = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
            // The URIs are copied into a list, so the request holds its own snapshot of the
            // caller's sequence.
            var request = new QueryPresenceExplicitRequest {RequestID = Guid.NewGuid().ToString(), TicketID = ticketId, Uris = sipUris.ToList()};

            try
            {
                // Only endpoint setup and the call sit inside try here. The ticket and request
                // were built earlier, so a failure while building them skips finally and its log
                // line.
                var endpointSvc = @"net.tcp://" + ConfigurationManager.AppSettings["ChatServer"] + @"/chat";
                channelFactory = new ChannelFactory<IChatService>(new NetTcpBinding(), new EndpointAddress(new Uri(endpointSvc), new SpnEndpointIdentity(string.Empty)));
                proxy = channelFactory.CreateChannel();
                
                // The keys in the result come from each returned contact's Uri, not from sipUris,
                // so the dictionary holds what the back end sent back.
                var response = proxy.QueryPresenceExplicit(request);
                if (response.RequestOkay != RequestResult.Ok)
                    throw new WebFaultException<string>(response.FailReason, HttpStatusCode.BadRequest);

                // Dictionary.Add throws if the back end returns the same URI twice. That exception
                // escapes as a failure of the whole call.
                foreach (var contact in response.SearchContactsResult)
                {
                    // The value type is a nullable Presence, so a URI can map to no presence.
                    presenceDictionary.Add(contact.Uri, contact.Presence.GetPresenceFromState());
                }
            }
            finally
            {
                // This method has no stopwatch, so the log line after cleanup records the caller's
                // token and the request size but not the duration.
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    channelFactory.Close();
                else if (channelFactory != null)
                    channelFactory.Abort();

                // This logs the masked ticket and the number of URIs requested, not the URIs
                // themselves. Count enumerates sipUris a second time.
                log.DebugFormat("Get Presence explicit on behalf of {0} for {1}", MaskTicket(ticketId), sipUris.Count());
            }

            // This point is reached only when the back end reported Ok. Any earlier failure leaves
            // through the exception instead.
            return presenceDictionary;
        }
        #endregion
    }
}
