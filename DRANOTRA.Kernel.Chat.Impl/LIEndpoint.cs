/*
 * Wraps one Microsoft.Rtc UserEndpoint and turns contract requests for presence, contacts, call
 * forwarding and instant messaging into asynchronous Begin/End calls on it. Create builds the
 * endpoint, sets its starting presence, establishes it synchronously and then hooks up the contact
 * list, call-forwarding state, incoming IM and conference handlers and dial-rule provisioning, in
 * that order. Most completions pass through CreateCompletedRequestHandler, which ends the call and
 * logs any failure instead of throwing. Incoming events are queued in a ConversationHandler and a
 * NotificationHandler, which callers poll and drain through GetConversationUpdates and GetInvites.
 * Live IM sessions are kept in imMessages by conversation or call id, and writes to it lock on the
 * dictionary itself; TerminateEndpoint closes everything at shutdown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using Microsoft.Rtc.Collaboration.Sip;
using Microsoft.Rtc.Signaling;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Common.DataContracts;
using RoleBoard = DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.RoleBoard;
using CallForwardingSettings = DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.CallForwardingSettings;
using PhoneNumber = Microsoft.Rtc.Collaboration.Presence.PhoneNumber;

namespace DRANOTRA.Kernel.Chat.Impl
{
    /// <summary>
    /// One instance per signed-in user, built only through Create; it keeps the endpoint, its
    /// contact list manager and all open IM sessions for that user's whole lifetime.
    /// </summary>
    public class LIEndpoint : ILiEndpoint
    {
        private static readonly log4net.ILog log =
            DRANOTRA.Kernel.Common.Log.LogManagerWrapper.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Handed out through SyncRoot for callers to lock on; the members shown here synchronize
        /// on imMessages and handler.SyncRoot instead.
        /// </summary>
        private object @lock = new object();
        private const string CAT = "ENDPOINT";
        public event EventHandler<ContactPresenceChangedEventArgs> ContactPresenceChangedEvent;
        public event EventHandler<StatusUpdatedEventArgs> StatusUpdatedEvent;
        /// <summary>
        /// Set by PublishSelfPresence whenever a note is published; TerminateEndpoint checks it
        /// when deciding whether to clean up published categories.
        /// </summary>
        private Note personalNote = null;
        /// <summary>
        /// Last custom presence state published by PublishCustomPresence; TerminateEndpoint deletes
        /// it from the server on shutdown.
        /// </summary>
        private PresenceCategory customPresenceCategory = null;
        /// <summary>
        /// Queues calls, messages, composing states and tag notifications until
        /// GetConversationUpdates takes a snapshot and clears it.
        /// </summary>
        private ConversationHandler handler;
        /// <summary>
        /// Collects invite and tag notifications until GetInvites returns and clears them.
        /// </summary>
        private NotificationHandler notifier;
        /// <summary>
        /// Call-forwarding state: seeded by GetCallForwardingSettings during Create, refreshed by
        /// every self-presence notification, and asked for the presence categories that the CF
        /// methods publish.
        /// </summary>
        private CallForward cf = new CallForward();
        /// <summary>
        /// Holds dial rules parsed from provisioning data; EstablishClickToCall uses it to
        /// normalize non-SIP destinations.
        /// </summary>
        private NormalizationHelper normHelper = new NormalizationHelper();
        /// <summary>
        /// Null until RegisterManager runs after establishment, so handlers that can fire earlier,
        /// such as the self-presence handler, must test it first.
        /// </summary>
        private ContactListManager manager;
        private UserEndpoint endpoint;
        /// <summary>
        /// Open IM sessions: incoming ones keyed by Conversation.Id, outgoing ones by CallId.
        /// Dictionary.Add throws on a duplicate key, so an id that is already present makes an
        /// invite handler throw.
        /// </summary>
        private readonly Dictionary<string, LIInstantMessage> imMessages = new Dictionary<string, LIInstantMessage>();
        public UserEndpoint Endpoint { get { return endpoint; } set { endpoint = value; } }
        public object SyncRoot { get { return @lock; } }
        /// <summary>
        /// Private so the only way to get an instance is Create, which runs the required setup
        /// sequence.
        /// </summary>
        private LIEndpoint()
        {
            // The status subscription is made once here; every status the handler raises is
            // re-raised from this endpoint.
            handler = new ConversationHandler();
            handler.StatusUpdatedEvent += handler_StatusUpdatedEvent;
            notifier = new NotificationHandler();
        }

        /// <summary>
        /// e and args are the same object, so the incoming event args are changed in place to carry
        /// this endpoint's owner URI before being forwarded.
        /// </summary>
        void handler_StatusUpdatedEvent(object sender, StatusUpdatedEventArgs e)
        {
            StatusUpdatedEventArgs args = e;
            args.SenderUri = Endpoint.OwnerUri;
            OnStatusUpdatedEvent(args);
        }
        protected virtual void OnContactPresenceChangedEvent(ContactPresenceChangedEventArgs e)
        {
            if (ContactPresenceChangedEvent != null)
            {
                ContactPresenceChangedEvent(this, e);
            }
        }

        protected virtual void OnStatusUpdatedEvent(StatusUpdatedEventArgs e)
        {
            if (StatusUpdatedEvent != null)
            {
                StatusUpdatedEvent(this, e);
            }
        }
        /// <summary>
        /// Blocks until the endpoint is established; an establish failure surfaces as an exception
        /// from this call, and no instance is returned.
        /// </summary>
        public static LIEndpoint Create(CollaborationPlatform platform, UserEndpointSettings settings, PresenceState state)
        {
            log.DebugFormat("Creating endpoint {0} as {1}", settings.OwnerUri, state.Availability);
            LIEndpoint ret = new LIEndpoint();
            // The starting presence state goes into the settings before the UserEndpoint is built,
            // so the endpoint starts with it.
            settings.Presence.UserPresenceState = state;
            ret.Endpoint = new UserEndpoint(platform, settings);
            ret.Endpoint.StateChanged += new EventHandler<LocalEndpointStateChangedEventArgs>(Endpoint_StateChanged);
            // A direct cast is not used: as yields null if InnerEndpoint is some other type, and
            // the next line then throws NullReferenceException.
            SipEndpoint ep = ret.Endpoint.InnerEndpoint as SipEndpoint;
            ep.IsEndpointThrottled = false;
            // Self-presence handlers are attached before establishing so the first notifications
            // after sign-in are not missed; this is why the handler tests manager for null.
            ret.RegisterForSelfPresence();
            // Begin/End with no callback makes the establish synchronous on the calling thread.
            ret.Endpoint.EndEstablish(ret.Endpoint.BeginEstablish(null, null));
            ret.RegisterManager();
            // Must run before GetNormalizationRules, which reads the cf.IsEVEnabled value set
            // here.
            ret.GetCallForwardingSettings();
            ret.RegisterForIncomingCalls();
            ret.RegisterForConferenceInvites();
            ret.GetNormalizationRules();
            log.DebugFormat("{0} created and established", settings.OwnerUri);
            return ret;
        }
        /// <summary>
        /// Enterprise voice counts as enabled only when TelephonyMode equals "uc", in any letter
        /// case; for example "UC" enables it and "RemoteCallControl" does not.
        /// </summary>
        private void GetCallForwardingSettings()
        {
            cf.IsVMEnabled = Endpoint.UmEnabled;
            cf.IsEVEnabled = Endpoint.TelephonyMode.Equals("uc", StringComparison.InvariantCultureIgnoreCase);
            cf.SetDefaultDomain(Endpoint.DefaultDomain);
        }
        private void RegisterManager()
        {
            manager = new ContactListManager(Endpoint);
            manager.Cache.CacheContactPresenceChanged += new EventHandler<ContactPresenceChangedEventArgs>(Cache_CacheContactPresenceChanged);
        }
        /// <summary>
        /// Cache presence changes always reach ContactPresenceChangedEvent, flagged IsSelf when the
        /// URI matches the owner in any case. A second step then queues a tag alert.
        /// </summary>
        void Cache_CacheContactPresenceChanged(object sender, ContactPresenceChangedEventArgs e)
        {
            ContactPresenceChangedEventArgs args = e;
            if (e.SipURI.Equals(Endpoint.OwnerUri, StringComparison.InvariantCultureIgnoreCase))
                args.IsSelf = true;
            else
                args.IsSelf = false;
            OnContactPresenceChangedEvent(args);
            if (manager.HasContact(e.SipURI))
            {
                // A tag alert fires only for a tagged contact whose new state is Available or
                // Online; a tagged contact going Busy produces only the plain presence event.
                if (manager.GetContact(e.SipURI).IsTagged && (e.Availability == PresenceStateAvailability.Available || e.Availability == PresenceStateAvailability.Online))
                {
                    // The sender shown is the display name, or the SIP URI when the name is empty.
                    // For example, a contact with no name and Uri "sip:a@x" shows "sip:a@x".
                    handler.AddTagNotification
                        (
                        new TagNotification()
                        {
                            Sender = string.IsNullOrEmpty(manager.GetContact(e.SipURI).DisplayName)
                            ? manager.GetContact(e.SipURI).Uri
                            : manager.GetContact(e.SipURI).DisplayName,
                            PresenceStatus = e.Availability.ToString()
                        }
                        );
                    // The same alert also goes to the notifier, so it reaches both
                    // GetConversationUpdates and GetInvites.
                    notifier.Add(new Notification()
                    {
                        Sender = string.IsNullOrEmpty(manager.GetContact(e.SipURI).DisplayName)
                            ? manager.GetContact(e.SipURI).Uri
                            : manager.GetContact(e.SipURI).DisplayName,
                        Invite = InviteType.TAG,
                        PresenceStringState = e.Availability.ToString()
                    });
                }
            }
        }
        private void RegisterForSelfPresence()
        {
            // SubscriberNotificationReceived lets new watchers of this user be acknowledged
            // automatically.
            Endpoint.LocalOwnerPresence.PresenceNotificationReceived += new EventHandler<LocalPresentityNotificationEventArgs>(LocalOwnerPresence_PresenceNotificationReceived);
            Endpoint.LocalOwnerPresence.SubscriberNotificationReceived += new EventHandler<SubscriberNotificationEventArgs>(LocalOwnerPresence_SubscriberNotificationReceived);
        }
        /// <summary>
        /// Detaches the handlers that Create attached for incoming IM calls, conference invites and
        /// self-presence notifications, so no new sessions enter imMessages during termination.
        /// </summary>
        private void ClearEventHandlers()
        {
            Endpoint.LocalOwnerPresence.PresenceNotificationReceived -= new EventHandler<LocalPresentityNotificationEventArgs>(LocalOwnerPresence_PresenceNotificationReceived);
            Endpoint.UnregisterForIncomingCall<InstantMessagingCall>(ReceiveIncomingCall);
            Endpoint.ConferenceInvitationReceived -= new EventHandler<ConferenceInvitationReceivedEventArgs>(OnConferenceInvitationReceived);
        }
        /// <summary>
        /// Routes each self-presence notification by category name, in any letter case:
        /// userProperties updates the enterprise-voice flag, routing the forwarding settings, and
        /// contactCard the phone numbers. The contact list's self entry is updated last.
        /// </summary>
        private void LocalOwnerPresence_PresenceNotificationReceived(object sender, LocalPresentityNotificationEventArgs e)
        {
            IEnumerable<PresenceCategoryWithMetaData> callForwardingSettings = e.AllCategories.Where(pcwm => pcwm.Category.CategoryName.Equals("userProperties",StringComparison.InvariantCultureIgnoreCase));
            if (callForwardingSettings.Count() > 0)
                cf.setIsEVEnabled(callForwardingSettings);
            IEnumerable<PresenceCategoryWithMetaData> routing = e.AllCategories.Where(pcwm => pcwm.Category.CategoryName.Equals("routing", StringComparison.InvariantCultureIgnoreCase));
            if (routing.Count() > 0)
            {
                cf.UpdateCFSettings(routing);
                if (!string.IsNullOrEmpty(cf.Current))
                {
                    // A SIP forwarding target is replaced by a readable name. Contact-list names
                    // are used when available; otherwise a blocking presence query runs on this
                    // notification thread.
                    if (cf.Current.StartsWith("sip:"))
                    {
                        if (manager.HasContact(cf.Current))
                            cf.Current = manager.GetContact(cf.Current).DisplayName;
                        else
                        {
                            // The private QueryPresenceExplicit returns a bare contact with only
                            // Uri set when the query fails, so Current can end up without a
                            // display name.
                            cf.Current = QueryPresenceExplicit(new List<string> { cf.Current }).First().DisplayName;
                        }
                    }
                }
            }
            IEnumerable<PresenceCategoryWithMetaData> contactCard = e.AllCategories.Where(pcwm => pcwm.Category.CategoryName.Equals("contactCard", StringComparison.InvariantCultureIgnoreCase));
            if (contactCard.Count() > 0)
                cf.UpdatePhones(contactCard, Endpoint.OwnerPhoneUri);
            if (manager != null)
            {
                manager.UpdateSelf(e, Endpoint.OwnerUri);
                // Puts the enterprise-voice flag just derived from userProperties into the contact
                // list's self entry.
                manager.UpdateVoiceSettings(cf.IsEVEnabled, Endpoint.OwnerUri);
            }
        }
        private void RegisterForConferenceInvites()
        {
            Endpoint.ConferenceInvitationReceived += new EventHandler<ConferenceInvitationReceivedEventArgs>(OnConferenceInvitationReceived);
        }
        /// <summary>
        /// Fetches provisioning data only when enterprise voice is on, and parses it on the
        /// callback thread. Until the callback completes, click-to-call normalization runs without
        /// these rules. A failure to start the request is ignored; one from EndGetProvisioningData
        /// is logged on the callback thread.
        /// </summary>
        private void GetNormalizationRules()
        {
            // Without enterprise voice there is no dial plan to fetch, and click-to-call keeps
            // using whatever rules normHelper already holds.
            if (cf.IsEVEnabled)
            {
                try
                {
                    // normHelper is written from the completion thread, so an early click-to-call
                    // can run before the rules arrive.
                    Endpoint.BeginGetProvisioningData((AsyncCallback)delegate(IAsyncResult result)
                    {
                        try
                        {
                            normHelper.ParseLocationProfileInfo(Endpoint.EndGetProvisioningData(result));
                        }
                        catch (Exception e)
                        {
                            log.Error("Failed to get provisioning data", e);
                        }
                    }, null);
                }
                catch { }
            }
        }

        /// <summary>
        /// Conference invites are only recorded here. They are kept as incoming sessions keyed by
        /// conversation id, queued for GetConversationUpdates and announced as CONF invites, and
        /// are accepted later by AcceptIncomingConferenceImCall.
        /// </summary>
        void OnConferenceInvitationReceived(object sender, ConferenceInvitationReceivedEventArgs e)
        {
            log.DebugFormat("Conference invite received, toast :{0}",e.ToastMessage != null ? e.ToastMessage.Message : string.Empty);
            var inv = e.Invitation;
            lock(imMessages)
            {
                // Adding under the lock keeps this write from racing with the removals done on
                // other threads.
                imMessages.Add(inv.Conversation.Id, new LIIncomingInstantMessage(Endpoint, inv) as LIInstantMessage);
            }
            if (e.ToastMessage != null)
            {
            }
            // The remote participant's display name is what the client sees as the inviter.
            handler.AddIncomingConferenceCall(inv.Conversation.Id, e.RemoteParticipant.DisplayName);
            notifier.Add(new Notification { Sender = e.RemoteParticipant.DisplayName, Invite = InviteType.CONF });
        }
        private void RegisterForIncomingCalls()
        {
            Endpoint.RegisterForIncomingCall<InstantMessagingCall>(ReceiveIncomingCall);
        }
        /// <summary>
        /// Incoming IM calls are stored unanswered as LIIncomingInstantMessage so that
        /// AcceptIncomingImCall or DeclineIMRequest can look them up later by conversation id.
        /// </summary>
        private void ReceiveIncomingCall(object sender, CallReceivedEventArgs<InstantMessagingCall> e)
        {
            log.DebugFormat("IM invite received, toast :{0}", e.ToastMessage != null ? e.ToastMessage.Message : string.Empty);
            lock(imMessages)
            {
                imMessages.Add(e.Call.Conversation.Id, new LIIncomingInstantMessage(Endpoint, e.Call) as LIInstantMessage);
            }
            if (e.ToastMessage != null)
            {
            }
            handler.AddIncomingCall(e.Call.Conversation.Id, e.RemoteParticipant.DisplayName);
            // Each incoming IM call yields both a conversation entry and an IM-type invite
            // notification.
            notifier.Add(new Notification { Sender = e.RemoteParticipant.DisplayName, Invite = InviteType.IM });
        }
        /// <summary>
        /// Watchers that are not yet acknowledged are acknowledged straight away, each through its
        /// own request with a fresh GUID as RequestID. Watchers already acknowledged are skipped.
        /// </summary>
        void LocalOwnerPresence_SubscriberNotificationReceived(object sender, SubscriberNotificationEventArgs e)
        {
            foreach (var watcher in e.WatcherList)
            {
                if (!watcher.IsAcknowledged)
                {
                    var ack = new AcknowledgeSubscriberRequest();
                    ack.RequestID = Guid.NewGuid().ToString();
                    ack.SIPUri = watcher.Id;
                    // AcknowledgeSubscriber does nothing unless the endpoint is Established and
                    // the watcher id is non-empty.
                    AcknowledgeSubscriber(ack);
                }
                var sub = new SubscriberDetails(watcher.Id, watcher.DisplayName, watcher.NetworkType.ToString(), watcher.IsAcknowledged);
            }
        }
        /// <summary>
        /// Static because Create attaches it before any instance method could; the endpoint is
        /// recovered from sender.
        /// </summary>
        static void Endpoint_StateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            log.DebugFormat("{0} changed from {1} --> {2}", ((sender as UserEndpoint)).OwnerUri, e.PreviousState, e.State);
        }
        /// <summary>
        /// Wraps an End method so every async request finishes on the completion thread. Exceptions
        /// from End, or from the follow-up query, are logged at debug level and swallowed, so
        /// callers never see request failures.
        /// </summary>
        AsyncCallback CreateCompletedRequestHandler(LyncRequest request, AsyncCallback end)
        {
            return delegate(IAsyncResult result)
            {
                try
                {
                    end(result);
                    // After a contact is added successfully, its presence is queried at once. For
                    // example, adding "sip:b@x" triggers QueryPresence for ["sip:b@x"], which
                    // fills the contact-list cache.
                    if (request is AddContactRequest)
                        QueryPresence(new QueryPresenceRequest()
                        {
                            Uris = new List<string>() { (request as AddContactRequest).Contact.Uri }
                        });
                }
                catch (Exception x)
                {  
                    log.DebugFormat("Error handling request type {0} with {1}", request.GetType(), x);
                }
            };
        }
        /// <summary>
        /// This method must be called at application termination to cause an
        /// unpublish of the Lync presence and a shutdown of the Lync endpoint.
        /// </summary>
        public void TerminateEndpoint()
        {
            log.DebugFormat("Terminating endpoint {0}",Endpoint.OwnerUri);
               // Every tracked session starts terminating in parallel, and none of them is
               // awaited. ToList iterates a copy of the entries.
               lock(imMessages)
               {
                  if(imMessages.Count > 0)
                        imMessages.ToList().ForEach(kvp => kvp.Value.BeginTerminate(result => kvp.Value.EndTerminate(result), null));
               
               }
            // Only customPresenceCategory is put in the delete list, so when just a note was
            // published the list stays empty and no delete request is sent.
            if (personalNote != null || customPresenceCategory != null)
            {
                List<PresenceCategory> categories = new List<PresenceCategory>();
                if (customPresenceCategory != null)
                    categories.Add(customPresenceCategory);
                if (categories.Count > 0)
                {
                    Endpoint.LocalOwnerPresence.BeginDeletePresence(categories, (result) => { 
                        Endpoint.LocalOwnerPresence.EndDeletePresence(result); },
                        Endpoint.LocalOwnerPresence
                        );
                }
            }
            // Handlers are detached before the endpoint terminates so that late invites or
            // notifications do not touch a closing endpoint.
            ClearEventHandlers();
            // Termination is asynchronous, so the log line below is written before the endpoint
            // has actually finished terminating.
            Endpoint.BeginTerminate(result => { Endpoint.EndTerminate(result); }, Endpoint);
            log.DebugFormat("Terminated endpoint {0}", Endpoint.OwnerUri);
        }
        /// <summary>
        /// This method allows the client application to set the user's presence.
        /// </summary>
        /// <param name="publishPresenceRequest">PublishPresenceRequest Publish presence request, containing the availability and optional note</param>
        ///         
        public void PublishSelfPresence(PublishPresenceRequest publishPresenceRequest)
        {
            // When the endpoint is not Established the request is dropped without error or
            // feedback.
            if(this.Endpoint.State == LocalEndpointState.Established)
            {
                IList<PresenceCategory> categories = new List<PresenceCategory>();
                // Info picks the categories: NOTE gives one note, AVAILABILITY gives the endpoint
                // state plus the user state, and NOTE_AND_AVAILABILITY gives all three.
                if (publishPresenceRequest.Info == PublishInfo.NOTE || publishPresenceRequest.Info == PublishInfo.NOTE_AND_AVAILABILITY)
                {
                    Note note = new Note(publishPresenceRequest.NoteValue);
                    categories.Add(note);
                    personalNote = note;
                }
                if (publishPresenceRequest.Info == PublishInfo.AVAILABILITY || publishPresenceRequest.Info == PublishInfo.NOTE_AND_AVAILABILITY)
                {
                    PresenceState userPresence = publishPresenceRequest.PresenceAvailability.GetStateFromRequest();
                    // EndpointOnline is published with every user state so the machine state is
                    // set along with the chosen availability.
                    PresenceState userEndpointState = PresenceState.EndpointOnline;
                    categories.Add(userEndpointState);
                    categories.Add(userPresence);
                }
                // Publish failures are only logged at debug level through the completion handler.
                Endpoint.LocalOwnerPresence.BeginPublishPresence(categories.ToArray(), CreateCompletedRequestHandler(publishPresenceRequest, this.Endpoint.LocalOwnerPresence.EndPublishPresence), null);
            }
        }
        /// <summary>
        /// This method allows the client application to set a custom presence state.
        /// </summary>
        /// <param name="customPresenceRequest">CustomPresence the availability and custom presence string</param>
        /// 
        public void PublishCustomPresence(PublishCustomPresenceRequest customPresenceRequest)
        {
            if (this.Endpoint.State == LocalEndpointState.Established)
            {
                IList<PresenceCategory> categories = new List<PresenceCategory>();
                // The custom text becomes the presence activity on the requested availability
                // state, so the state carries both availability and wording.
                var userPresence = customPresenceRequest.PresenceAvailability.GetStateFromRequest();
                PresenceActivity activity = null;
                // A non-zero LCID tags the text with that locale; an LCID of 0 uses the
                // LocalizedString constructor without a locale.
                if (customPresenceRequest.LCID != 0)
                     activity = new PresenceActivity(new LocalizedString(customPresenceRequest.LCID,customPresenceRequest.CustomPresenceText));
                else
                     activity = new PresenceActivity(new LocalizedString(customPresenceRequest.CustomPresenceText));
                userPresence.Activity = activity;
                PresenceState userEndpointState = PresenceState.EndpointOnline;
                categories.Add(userEndpointState);
                categories.Add(userPresence);
                // Remembered so that TerminateEndpoint can delete this state on shutdown.
                customPresenceCategory = userPresence;
                Endpoint.LocalOwnerPresence.BeginPublishPresence(categories.ToArray(), this.CreateCompletedRequestHandler(customPresenceRequest,this.Endpoint.LocalOwnerPresence.EndPublishPresence), null);
            }
        }
        public void AcknowledgeSubscriber(AcknowledgeSubscriberRequest acknowledgeSubscriberRequest)
        {
            
            // An empty URI, or an endpoint that is not Established, ends the call silently.
            if(!string.IsNullOrEmpty(acknowledgeSubscriberRequest.SIPUri))
            {
                if (this.Endpoint.State == LocalEndpointState.Established)
                {
                    this.Endpoint.LocalOwnerPresence.BeginAcknowledgeSubscriber(acknowledgeSubscriberRequest.SIPUri, CreateCompletedRequestHandler(acknowledgeSubscriberRequest,this.Endpoint.LocalOwnerPresence.EndAcknowledgeSubscriber), null);
                }
            }
        }
        public List<LIContactGroup> GetGroups()
        {
            return manager.GetGroups();
        }
        public List<LIContact> GetContactsInGroup(int groupId)
        {
            return manager.GetContactsInGroup(groupId);
        }
        /// <summary>
        /// Blocking presence query for the four categories contactCard, state, note and services.
        /// Any failure is swallowed and each URI comes back as a contact with only Uri set; for
        /// example ["sip:x"] gives one contact { Uri = "sip:x" }.
        /// </summary>
        private List<LIContact> QueryPresenceExplicit(List<string> uris)
        {
            if (uris.Count == 0)
                return new List<LIContact>();
            try
            {
                var categories = new string[] { "contactCard", "state", "note", "services" };
                return this.HandlePresenceResults(Endpoint.PresenceServices.EndPresenceQuery(Endpoint.PresenceServices.BeginPresenceQuery(uris, categories, null, null, null)));
            }
            catch
            {
               
            }
            return (from u in uris select new LIContact { Uri = u }).ToList();
        }
        /// <summary>
        /// Contacts already in the contact list are served from the manager, and only the other
        /// URIs are sent in one blocking query. Queried results come first; for [a, b] with only a
        /// listed, the result is [b, a].
        /// </summary>
        public List<LIContact> QueryPresenceExplicit(QueryPresenceExplicitRequest request)
        {

            List<LIContact> ret = new List<LIContact>();
            if (request.Uris.Count == 0)
                return ret;
            try
            {
                List<string> containsUris = new List<string>();
                foreach (string uri in request.Uris)
                {
                    if (manager.HasContact(uri))
                        containsUris.Add(uri);
                }
                // Except also removes duplicates, so a URI repeated in the request is queried
                // once.
                IEnumerable<string> noAddRequestUris = request.Uris.Except(containsUris);
                if (noAddRequestUris.Count() > 0)
                {
                    var categories = new string[] { "contactCard", "state", "note", "services" };
                    ret = this.HandlePresenceResults(Endpoint.PresenceServices.EndPresenceQuery(Endpoint.PresenceServices.BeginPresenceQuery(noAddRequestUris, categories, null, null, null)));
                }
                foreach (string uri in containsUris)
                   ret.Add(manager.GetContact(uri));
            }
            catch
            {
                
            }
            return ret;
        }

        /// <summary>
        /// Merges the notifications into one LIContact per presentity URI. A URI that appears twice
        /// updates the same object, so later non-empty values overwrite earlier ones.
        /// </summary>
        private List<LIContact> HandlePresenceResults(IEnumerable<RemotePresentityNotification> collection)
        {
            log.DebugFormat("Received Presence results from queryExplicit");
            Dictionary<string, LIContact> contactList = new Dictionary<string, LIContact>();
            Dictionary<string, Dictionary<string, string>> notifications = new Dictionary<string, Dictionary<string, string>>();
            foreach (RemotePresentityNotification remoteNotification in collection)
            {
                LIContact remotePresentity = new LIContact();
                remotePresentity.Uri = remoteNotification.PresentityUri;
                lock (contactList)
                {
                    if (!contactList.ContainsKey(remoteNotification.PresentityUri))
                        contactList.Add(remoteNotification.PresentityUri, remotePresentity);
                    else
                        remotePresentity = contactList[remoteNotification.PresentityUri];
                }
                bool noteChanged = false;
                // An out-of-office note takes precedence: the personal note is read only when
                // OutOfOfficeNote is null, and empty messages never overwrite an existing note.
                if (remoteNotification.OutOfOfficeNote != null)
                {
                    if (!string.IsNullOrEmpty(remoteNotification.OutOfOfficeNote.Message))
                    {
                        if (remotePresentity.NoteValue != remoteNotification.OutOfOfficeNote.Message)
                        {
                            remotePresentity.NoteValue = remoteNotification.OutOfOfficeNote.Message;
                            noteChanged = true;
                        }
                    }
                }
                else if (remoteNotification.PersonalNote != null)
                {
                    if (!noteChanged)
                    {
                        if (!string.IsNullOrEmpty(remoteNotification.PersonalNote.Message))
                        {
                            if (remotePresentity.NoteValue != remoteNotification.PersonalNote.Message)
                                remotePresentity.NoteValue = remoteNotification.PersonalNote.Message;
                        }
                    }
                }
                // Every defined availability raises ContactPresenceChangedEvent, even for URIs
                // that are not in the contact list; NotDefined raises nothing.
                if (remoteNotification.AggregatedPresenceState != null)
                {
                    remotePresentity.Presence = remoteNotification.AggregatedPresenceState.GetAvailabilityFromState();
                    if (remotePresentity.Presence != PresenceStateAvailability.NotDefined)
                    {
                        OnContactPresenceChangedEvent(new ContactPresenceChangedEventArgs()
                        {
                            SipURI = remoteNotification.PresentityUri,
                            Availability = remoteNotification.AggregatedPresenceState.GetAvailabilityFromState()
                        }
                        );
                        remotePresentity.Presence = remoteNotification.AggregatedPresenceState.GetAvailabilityFromState();
                    }
                }
                // Contact-card strings are copied only when non-empty, so blank fields keep
                // earlier values. IsAllowedToShowPhoto is always taken as sent.
                if (remoteNotification.ContactCard != null)
                {
                    if (!string.IsNullOrEmpty(remoteNotification.ContactCard.DisplayName))
                        remotePresentity.DisplayName = remoteNotification.ContactCard.DisplayName;
                    if (!string.IsNullOrEmpty(remoteNotification.ContactCard.PhotoUri))
                        remotePresentity.PhotoUri = remoteNotification.ContactCard.PhotoUri;
                    if (!string.IsNullOrEmpty(remoteNotification.ContactCard.PhotoHashValue))
                        remotePresentity.PhotoHashValue = remoteNotification.ContactCard.PhotoHashValue;
                    if (!string.IsNullOrEmpty(remoteNotification.ContactCard.EmailAddress))
                        remotePresentity.EmailAddress = remoteNotification.ContactCard.EmailAddress;
                    remotePresentity.IsAllowedToShowPhoto = remoteNotification.ContactCard.IsAllowedToShowPhoto;
                    if (remoteNotification.ContactCard.PhoneNumbers != null)
                    {
                        if (remoteNotification.ContactCard.PhoneNumbers.Count > 0)
                        {
                            // Numbers are keyed by PhoneType with the "tel:" prefix removed. For
                            // example, type "work" with Uri "tel:+15550100" gives
                            // PhoneNumbers["work"] = "+15550100"; entries with a null Uri are
                            // skipped.
                            foreach (PhoneNumber pn in remoteNotification.ContactCard.PhoneNumbers)
                            {
                                if (remotePresentity.PhoneNumbers == null)
                                    remotePresentity.PhoneNumbers = new Dictionary<string, string>();
                                if (!remotePresentity.PhoneNumbers.ContainsKey(pn.PhoneType) && pn.Uri != null)
                                    remotePresentity.PhoneNumbers.Add(pn.PhoneType, pn.Uri.Replace("tel:", ""));
                                else
                                {
                                    if (pn.Uri != null)
                                    {
                                        if (remotePresentity.PhoneNumbers[pn.PhoneType] != pn.Uri.Replace("tel:", ""))
                                            remotePresentity.PhoneNumbers[pn.PhoneType] = pn.Uri.Replace("tel:", "");
                                    }
                                }
                            }
                        }
                        else
                            remotePresentity.PhoneNumbers = new Dictionary<string, string>();
                    }
                    if (!string.IsNullOrEmpty(remoteNotification.ContactCard.JobTitle))
                        remotePresentity.JobTitle = remoteNotification.ContactCard.JobTitle;
                    if (remoteNotification.ContactCard.IconUri != null)
                        remotePresentity.IconUri = remoteNotification.ContactCard.IconUri;
                    // Group ids come from the contact list, and contacts outside it get an empty
                    // list. IsTagged is reset to false only when a contact card is present.
                    if (manager.HasContact(remoteNotification.PresentityUri))
                        remotePresentity.ContactGroups = manager.GetContactGroups(remoteNotification.PresentityUri);
                    else
                        remotePresentity.ContactGroups = new List<int>();
                    remotePresentity.IsTagged = false;
                }
                contactList[remoteNotification.PresentityUri] = remotePresentity;
            }
            // One contact per distinct URI is returned.
            return contactList.Select(contact => contact.Value).ToList();
        }
        /// <summary>
        /// Gets the presence of a set of application provided URIs from the underlying presence infrastructure.
        /// </summary>
        /// <param name="queryPresenceRequest">Request containing a set of URIs representing users whose presence is sought</param>
        public void QueryPresence(QueryPresenceRequest queryPresenceRequest)
        {
            string[] categories = new string[] { "contactCard", "state", "note", "services" };
            // Fire-and-forget: nothing is returned to the caller. Results reach the application
            // only through manager.UpdateCache, and failures are logged in the callback.
            Endpoint.PresenceServices.BeginPresenceQuery(queryPresenceRequest.Uris, categories, null, 
                (AsyncCallback)delegate (IAsyncResult result) 
                {
                    try
                    {
                        manager.UpdateCache(Endpoint.PresenceServices.EndPresenceQuery(result));
                    }
                    catch (Exception x)
                    {
                        log.Error("Failed to Query Presence async",x);
                    }

                }     
                    , null);
        }

        public void SubscribeToPresence(SubscribeToPresenceRequest subscribeToPresenceRequest)
        {
            List<RemotePresentitySubscriptionTarget> subscriptionTargets = new List<RemotePresentitySubscriptionTarget>();
            foreach (string uri in subscribeToPresenceRequest.Uris)
            {
                RemotePresentitySubscriptionTarget target;
                target = new RemotePresentitySubscriptionTarget(uri);
                subscriptionTargets.Add(target);
            }
        }

        public void UnsubscribeFromPresence(UnsubscribeFromPresenceRequest unsubscribeFromPresenceRequest)
        {
            List<string> subscriptionTargets = new List<string>();
            foreach (string uri in unsubscribeFromPresenceRequest.Uris)
            {
                subscriptionTargets.Add(uri);
            }
        }

        /// <summary>
        /// The cached contact's extension is replaced by the tag XML, which drops any other
        /// settings it held. The request's LIContact travels as AsyncState, and the null check on
        /// it skips the update when it is absent.
        /// </summary>
        public void TagContact(TaggingRequest taggingRequest)
        {
            Endpoint.ContactGroupServices.BeginGetCachedContact(taggingRequest.Contact.Uri, (AsyncCallback)delegate (IAsyncResult result) 
            {
                Microsoft.Rtc.Collaboration.ContactsGroups.Contact contact = Endpoint.ContactGroupServices.EndGetCachedContact(result);
                LIContact updateRequest = result.AsyncState as LIContact;
                if (updateRequest != null)
                {
                    contact.ContactExtension = "<contactSettings tag=\"true\" ></contactSettings>";
                    Endpoint.ContactGroupServices.BeginUpdateContact
                        (contact,
                        CreateCompletedRequestHandler(taggingRequest, 
                        Endpoint.ContactGroupServices.EndUpdateContact), 
                        null
                       );
                }
            },taggingRequest.Contact);
        }
        public void UntagContact(TaggingRequest taggingRequest)
        {
            Endpoint.ContactGroupServices.BeginGetCachedContact(taggingRequest.Contact.Uri, (AsyncCallback)delegate(IAsyncResult result)
            {
                Microsoft.Rtc.Collaboration.ContactsGroups.Contact contact = Endpoint.ContactGroupServices.EndGetCachedContact(result);
                LIContact updateRequest = result.AsyncState as LIContact;
                if (updateRequest != null)
                {
                    string extension = contact.ContactExtension;
                    // XmlResolver is set to null so LoadXml resolves no external resources while
                    // parsing the stored extension.
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(extension);
                    System.Xml.XmlElement rootNode = doc.DocumentElement;
                    // Only the tag attribute of a root contactSettings element is removed; other
                    // attributes and a root with another name pass through unchanged.
                    System.Xml.XmlNodeList nodes = rootNode.SelectNodes("/contactSettings");
                    if (nodes != null && nodes.Count > 0)
                    {
                       System.Xml.XmlNode node = nodes[0];
                        node.Attributes.Remove(node.Attributes["tag"]);
                    } 
                    contact.ContactExtension = doc.OuterXml;
                    Endpoint.ContactGroupServices.BeginUpdateContact
                        (contact,
                        CreateCompletedRequestHandler(taggingRequest, 
                        Endpoint.ContactGroupServices.EndUpdateContact), 
                        null
                       );
                }
            }, taggingRequest.Contact);
        }
        /// <summary>
        /// Takes a snapshot of the queued conversation events and clears them under the handler's
        /// lock. Participant changes and role boards are then read under the imMessages lock. Any
        /// failure is logged and an empty update is returned.
        /// </summary>
        public Conversationupdate GetConversationUpdates()
        {
            try
            {
                Conversationupdate updates;
                // The snapshot and the clear share the handler's lock, so nothing queued in between is lost.
                lock (handler.SyncRoot)
                {
                    updates = new Conversationupdate()
                    {
                        AcceptedCalls = handler.AcceptedCalls.ToArray(),
                        IncomingCalls = handler.IncomingCalls.ToList(),
                        IncomingConferenceCalls = handler.IncomingConferenceCalls.ToList(),
                        TerminatedCalls = handler.TerminatedCalls.ToArray(),
                        Messages = handler.Messages.ToArray(),
                        RemoteComposingStates = handler.RemoteComposingStates.ToArray(),
                        TagNotifications = handler.TagNotifications.ToArray()
                    };
                    handler.Clear();
                }
                updates.CallParticipantsList = GetParticipantList();
                updates.RoleBoards = GetRoleBoards();
                return updates;
            }
            catch (Exception ex)
            {
                log.Error("Failed to get IMUpdate",ex);
                return new Conversationupdate();
            }
        }
        /// <summary>
        /// Collects role boards only for sessions flagged IsRoleChange; any exception gives an
        /// empty sequence instead of a partial one.
        /// </summary>
        private IEnumerable<RoleBoard> GetRoleBoards()
        {
            List<RoleBoard> retList = new List<RoleBoard>();
            try
            {
                lock(imMessages)
                {
                    foreach (KeyValuePair<string, LIInstantMessage> kvp in imMessages)
                    {
                        if (kvp.Value.IsRoleChange)
                            retList.Add(kvp.Value.GetRoleBoard());
                    }
                }
            }
            catch (Exception)
            {
                return new List<RoleBoard>().AsEnumerable();
            }
            return retList.AsEnumerable();
        }
        /// <summary>
        /// Maps each session id whose ParticipantNumberChanged is set to its current participants;
        /// any exception gives an empty dictionary.
        /// </summary>
        private Dictionary<string, List<LIContact>> GetParticipantList() 
        {
            Dictionary<string, List<LIContact>> retList = new Dictionary<string,List<LIContact>>();
            try
            {
                lock(imMessages)
                {
                    foreach (KeyValuePair<string, LIInstantMessage> kvp in imMessages)
                    {
                        if (kvp.Value.ParticipantNumberChanged)
                        {
                            List<LIContact> contacts = kvp.Value.Participants;
                            retList.Add(kvp.Key, contacts);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                 return new Dictionary<string, List<LIContact>>();
            }
            return retList;
        }
        /// <summary>
        /// Drains pending notifications: each one is returned once and the list is then cleared.
        /// </summary>
        public NotificationInvites GetInvites()
        {
            NotificationInvites ret = new NotificationInvites()
            {
                Notifications = notifier.Notifications.ToArray()
            };
            notifier.Notifications.Clear();
            return ret;
        }

        public LIContact GetSelfPresence() 
        {
            // When the cached self entry has no display name, a blocking query fills it first.
            // This needs the owner to be in the contact list, and the query yields at least one
            // contact for the single URI.
            if (string.IsNullOrEmpty(manager.GetContact(Endpoint.OwnerUri).DisplayName))
                manager.UpdateSelf(QueryPresenceExplicit(new List<string>() {Endpoint.OwnerUri}).First());
            LIContact self = manager.GetContact(Endpoint.OwnerUri);
            // The enterprise-voice flag is written onto the cached self entry, not onto a copy
            // made for the caller.
            self.IsEVEnabled = cf.IsEVEnabled;
            return self;
        }

        /// <summary>
        /// Copies the current forwarding state into the contract type, with Delegates and Team
        /// turned into new lists. Any exception is logged and a default-constructed settings object
        /// is returned.
        /// </summary>
        public CallForwardingSettings GetCallFowardingSettings()
        {
            try
            {
                return new CallForwardingSettings()
                {
                    CFType =  cf.CFType,
                    Current = cf.Current,
                    Delegates = cf.Delegates.ToList(),
                    Team = cf.Team.ToList(),
                    IsEVEnabled = cf.IsEVEnabled,
                    IsVMEnabled = cf.IsVMEnabled,
                    IsWorkHours = cf.IsWorkHours,
                    PhoneNumbers = cf.PhoneNumbers
                
                };
            }
            catch (Exception ex)
            {
                log.Error("Failed to get callforwardingSettings",ex);
                return new CallForwardingSettings();
            }
        }
        /// <summary>
        /// Each CF method follows the same pattern: when the endpoint is Established, cf builds the
        /// categories for one forwarding mode and the given work-hours flag, and they are
        /// published. The true passed as state is not read by the completion handler.
        /// </summary>
        public void CFDisable(CallForwardingSettingsRequest cfs)
        {
            if (this.Endpoint.State == LocalEndpointState.Established)
            {
                PresenceCategory[] categories = cf.GetDisable(cfs.CallForwardingSetting.IsWorkHours);
                Endpoint.LocalOwnerPresence.BeginPublishPresence(categories, CreateCompletedRequestHandler(cfs, Endpoint.LocalOwnerPresence.EndPublishPresence), true);

            }
        }
        /// <summary>
        /// Sends unanswered calls to voicemail; only IsWorkHours is read from the request's
        /// setting.
        /// </summary>
        public void CFForwardToVoiceMail(CallForwardingSettingsRequest cfs)
        {
            if (this.Endpoint.State == LocalEndpointState.Established)
            {
                PresenceCategory[] categories = cf.GetForwardToVoiceMail(cfs.CallForwardingSetting.IsWorkHours);
                Endpoint.LocalOwnerPresence.BeginPublishPresence(categories, CreateCompletedRequestHandler(cfs, Endpoint.LocalOwnerPresence.EndPublishPresence), true);
            }
        }
        /// <summary>
        /// Forwards to the number or contact in Current of the request's setting.
        /// </summary>
        public void CFForwardToNumberOrContact(CallForwardingSettingsRequest cfs)
        {
            if (this.Endpoint.State == LocalEndpointState.Established)
            {
                PresenceCategory[] categories = cf.GetForwardToNumberOrContact(cfs.CallForwardingSetting.Current,cfs.CallForwardingSetting.IsWorkHours);
                Endpoint.LocalOwnerPresence.BeginPublishPresence(categories, CreateCompletedRequestHandler(cfs, Endpoint.LocalOwnerPresence.EndPublishPresence), true);
            }
        }
        /// <summary>
        /// Forwards to the Delegates list of the request's setting.
        /// </summary>
        public void CFForwardToDelegate(CallForwardingSettingsRequest cfs)
        {
            if (this.Endpoint.State == LocalEndpointState.Established)
            {
                PresenceCategory[] categories = cf.GetForwardToDelegates(cfs.CallForwardingSetting.Delegates,cfs.CallForwardingSetting.IsWorkHours);
                Endpoint.LocalOwnerPresence.BeginPublishPresence(categories, CreateCompletedRequestHandler(cfs, Endpoint.LocalOwnerPresence.EndPublishPresence), true);
            }
        }
        /// <summary>
        /// Rings the number in Current at the same time as the user's own endpoints.
        /// </summary>
        public void CFSimRingNumber(CallForwardingSettingsRequest cfs)
        {
            if (this.Endpoint.State == LocalEndpointState.Established)
            {
                PresenceCategory[] categories = cf.GetSimRingNumber(cfs.CallForwardingSetting.Current,cfs.CallForwardingSetting.IsWorkHours);
                Endpoint.LocalOwnerPresence.BeginPublishPresence(categories, CreateCompletedRequestHandler(cfs, Endpoint.LocalOwnerPresence.EndPublishPresence), true);
            }
        }
        /// <summary>
        /// Rings the Delegates list at the same time as the user.
        /// </summary>
        public void CFSimRingDelegates(CallForwardingSettingsRequest cfs)
        {
            if (this.Endpoint.State == LocalEndpointState.Established)
            {
                PresenceCategory[] categories = cf.GetSimRingDelegates(cfs.CallForwardingSetting.Delegates,cfs.CallForwardingSetting.IsWorkHours);
                Endpoint.LocalOwnerPresence.BeginPublishPresence(categories, CreateCompletedRequestHandler(cfs, Endpoint.LocalOwnerPresence.EndPublishPresence), true);
            }
        }
        /// <summary>
        /// Rings the Team list at the same time as the user.
        /// </summary>
        public void CFSimRingTeam(CallForwardingSettingsRequest cfs)
        {
            if (this.Endpoint.State == LocalEndpointState.Established)
            {
                PresenceCategory[] categories = cf.GetSimRingTeamCall(cfs.CallForwardingSetting.Team,cfs.CallForwardingSetting.IsWorkHours);
                Endpoint.LocalOwnerPresence.BeginPublishPresence(categories, CreateCompletedRequestHandler(cfs, Endpoint.LocalOwnerPresence.EndPublishPresence), true);
            }
        }
        /// <summary>
        /// Normalizes the URI before adding. For example, " +1 555 0100" becomes "+15550100", then
        /// "+15550100@&lt;default domain&gt;;user=phone", and finally "sip:+15550100@&lt;default
        /// domain&gt;;user=phone". "bob@x" simply becomes "sip:bob@x".
        /// </summary>
        public void AddContact(AddContactRequest request)
        {
            if (string.IsNullOrEmpty(request.Contact.Uri))
                return;
            request.Contact.Uri = request.Contact.Uri.RemoveAllWhiteSpacesFromString();
            if(request.Contact.Uri.StartsWith("+"))
                request.Contact.Uri += "@" + Endpoint.DefaultDomain + ";user=phone";
            if(!request.Contact.Uri.StartsWith("sip:"))
                request.Contact.Uri = "sip:" + request.Contact.Uri;
            RealTimeAddress rta;
            // The RealTimeAddress constructor is used only to validate the URI; an invalid address
            // is logged and nothing is sent.
            try
            {
                rta = new RealTimeAddress(request.Contact.Uri);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Failed to validate {0} - user cannot be added to contact list",request.Contact.Uri),ex);
                return;
            }
            // A non-zero GroupId on a known contact adds that group to the contact's existing
            // ones. If the cache returns no contact, it is added fresh with that single group.
            if (request.GroupId != 0)
            {
                if (manager.HasContact(request.Contact.Uri))
                {
                    Endpoint.ContactGroupServices.BeginGetCachedContact(request.Contact.Uri, (AsyncCallback)delegate (IAsyncResult result)
                    {
                        Microsoft.Rtc.Collaboration.ContactsGroups.Contact contact = Endpoint.ContactGroupServices.EndGetCachedContact(result);
                        if (contact != null)
                        {
                            // The group is appended without checking for duplicates, so the
                            // contact's groups may list the same id twice.
                            List<int> groupList = contact.GroupIds.ToList();
                            groupList.Add(request.GroupId);
                            LIContact addRequest = result.AsyncState as LIContact;
                            contact.GroupIds = groupList.ToArray();
                            Endpoint.ContactGroupServices.BeginUpdateContact
                            (contact, CreateCompletedRequestHandler(request, 
                            Endpoint.ContactGroupServices.EndUpdateContact),
                            null
                            );
                        }
                        else
                        {
                            ContactAddOptions contactOptions = new ContactAddOptions();
                            contactOptions.GroupIds.Add(request.GroupId);
                            Endpoint.ContactGroupServices.BeginAddContact(
                                    request.Contact.Uri,
                                    contactOptions,
                                    CreateCompletedRequestHandler(request,
                                    Endpoint.ContactGroupServices.EndAddContact),
                                    null
                                    );
                        }
                    }, request.Contact.Uri);
                }
                else
                {
                    ContactAddOptions contactOptions = new ContactAddOptions();
                    contactOptions.GroupIds.Add(request.GroupId);
                    Endpoint.ContactGroupServices.BeginAddContact(
                                request.Contact.Uri,
                                contactOptions,
                                CreateCompletedRequestHandler(request,
                                Endpoint.ContactGroupServices.EndAddContact),
                                null
                                );
                }
            }
            else
            {
                // With GroupId 0 the add request is sent with the value 0 in GroupIds.
                ContactAddOptions contactOptions = new ContactAddOptions();
                contactOptions.GroupIds.Add(request.GroupId);
                Endpoint.ContactGroupServices.BeginAddContact(
                                request.Contact.Uri,
                                contactOptions,
                                CreateCompletedRequestHandler(request,
                                Endpoint.ContactGroupServices.EndAddContact),
                                null
                                );
            }
        }
        /// <summary>
        /// ADD_GROUP appends, and REMOVE_GROUP removes one occurrence of, the first id in
        /// request.Contact.ContactGroups, so that list must not be empty. Other actions resend the
        /// groups unchanged.
        /// </summary>
        public void UpdateContact(UpdateContactRequest request)
        {
            Endpoint.ContactGroupServices.BeginGetCachedContact(request.Contact.Uri, (AsyncCallback)delegate (IAsyncResult result) 
            {
                Microsoft.Rtc.Collaboration.ContactsGroups.Contact tempContact = Endpoint.ContactGroupServices.EndGetCachedContact(result);
                List<int> groupList = tempContact.GroupIds.ToList();
                if (request.UpdateAction == UpdateContactType.ADD_GROUP)
                    groupList.Add(request.Contact.ContactGroups.First());
                else if (request.UpdateAction == UpdateContactType.REMOVE_GROUP)
                    groupList.Remove(request.Contact.ContactGroups.First());
                // The request's contact is carried as AsyncState; the update is sent only when it
                // arrives as an LIContact.
                LIContact updateRequest = result.AsyncState as LIContact;
                if (updateRequest != null)
                {
                    tempContact.GroupIds = groupList.ToArray();
                    Endpoint.ContactGroupServices.BeginUpdateContact
                                (tempContact, CreateCompletedRequestHandler(request, 
                                Endpoint.ContactGroupServices.EndUpdateContact), 
                                null);
                }
            },request.Contact );
        }
        public void DeleteContact(DeleteContactRequest deleteContactRequest)
        {
            Endpoint.ContactGroupServices.BeginDeleteContact(
                   deleteContactRequest.Uri, CreateCompletedRequestHandler(deleteContactRequest,
                   Endpoint.ContactGroupServices.EndDeleteContact), 
                   null);

        }
        /// <summary>
        /// Creates the group by name only; the second argument, null, supplies no extra group data.
        /// </summary>
        public void AddContactGroup(AddContactGroupRequest addContactGroupRequest)
        {
            Endpoint.ContactGroupServices.BeginAddGroup(
                    addContactGroupRequest.Group.Name, null, CreateCompletedRequestHandler(addContactGroupRequest,
                    Endpoint.ContactGroupServices.EndAddGroup),
                    null);
        }
        /// <summary>
        /// Renames the cached group to the name of the group passed as AsyncState; the update is
        /// skipped if that state is not an LIContactGroup.
        /// </summary>
        public void UpdateContactGroup(UpdateContactGroupRequest updateContactGroupRequest)
        {
            Endpoint.ContactGroupServices.BeginGetCachedGroup(
                  updateContactGroupRequest.Group.GroupID,
                  (AsyncCallback)delegate(IAsyncResult result)
                  {
                      Microsoft.Rtc.Collaboration.ContactsGroups.Group tempGroup = Endpoint.ContactGroupServices.EndGetCachedGroup(result);
                      LIContactGroup liGroup = result.AsyncState as LIContactGroup;
                      if (liGroup != null)
                      {
                          tempGroup.Name = liGroup.Name;
                          Endpoint.ContactGroupServices.BeginUpdateGroup
                              (tempGroup, CreateCompletedRequestHandler(updateContactGroupRequest, 
                              Endpoint.ContactGroupServices.EndUpdateGroup), 
                              null);
                      }
                  },
                  updateContactGroupRequest.Group
                 );
        }
        public void DeleteContactGroup(DeleteContactGroupRequest deleteContactGroupRequest)
        {
            Endpoint.ContactGroupServices.BeginDeleteGroup(deleteContactGroupRequest.Id, CreateCompletedRequestHandler(deleteContactGroupRequest,
            Endpoint.ContactGroupServices.EndDeleteGroup), null);
        }
        /// <summary>
        /// Unions the contact's current groups with the requested ones and removes duplicates. For
        /// example, existing [1, 2] and requested [2, 3] give [1, 2, 3].
        /// </summary>
        public void SetContactToGroup(SetContactToGroupRequest setContactToGroupRequest)
        {
            Endpoint.ContactGroupServices.BeginGetCachedContact(setContactToGroupRequest.SipUri, (AsyncCallback)delegate(IAsyncResult result)
            {
                Microsoft.Rtc.Collaboration.ContactsGroups.Contact contact = Endpoint.ContactGroupServices.EndGetCachedContact(result);
                string existingContact = result.AsyncState as string;
                if (!string.IsNullOrEmpty(existingContact))
                {
                   List<int> groupList = new List<int>(contact.GroupIds);
                   groupList.AddRange(setContactToGroupRequest.GroupIds);
                   contact.GroupIds = groupList.Distinct().ToArray<int>();
                   Endpoint.ContactGroupServices.BeginUpdateContact
                     (contact, CreateCompletedRequestHandler(setContactToGroupRequest,
                     Endpoint.ContactGroupServices.EndUpdateContact), null);
                }
            }, setContactToGroupRequest.SipUri);
        }
        /// <summary>
        /// Returns INITIATING at once. The session enters imMessages only when OnInitiateCompleted
        /// sees success, so SendMessage with its id fails until then.
        /// </summary>
        public InitiateImSessionResponse BeginInitiateImSession(InitiateImSessionRequest initiateImSessionRequest)
        {
            string message;
            if (initiateImSessionRequest.Message == null || string.IsNullOrEmpty(initiateImSessionRequest.Message.Content))
                message = string.Empty;
            else
                message = initiateImSessionRequest.Message.Content;
            // An absent or empty message is replaced by "Hi", since initiation always carries a
            // first message.
            if (string.IsNullOrEmpty(message))
                message = "Hi";
            var liOut = new LIOutgoingInstantMessage(Endpoint);
            // Handlers are attached before initiating so replies arriving right after connection
            // are queued.
            liOut.IncomingInstantMessage += new IncomingInstantMessageHandler(IncomingInstantMessageReceived);
            liOut.RemoteComposingStateChanged += new RemoteComposingStateHandler(RemoteComposingStateChanged);
            liOut.InstantMessageCallTerminated += new InstantMessageCallTerminatedHandler(InstantMessageCallTerminated);
            string toUri;
            // Exactly one URI uses the one-to-one overload; any other count, including zero, uses
            // the list overload.
            if(initiateImSessionRequest.Uris.Count == 1)
            {
                toUri = initiateImSessionRequest.Uris[0];
                liOut.BeginInitiate(toUri, message, OnInitiateCompleted(liOut, initiateImSessionRequest), liOut);
            }
            else
            {
                liOut.BeginInitiate(initiateImSessionRequest.Uris, message, OnInitiateCompleted(liOut, initiateImSessionRequest), liOut);
            }
            return new InitiateImSessionResponse(initiateImSessionRequest, RequestResult.INITIATING);

        }
        /// <summary>
        /// Queues the terminated call id and drops the session; an id that is not tracked is only
        /// queued.
        /// </summary>
        void InstantMessageCallTerminated(object sender, InstantMessageCallTerminatedEventArgs e)
        {
            handler.AddTerminatedCall(e.CallId);
            lock (imMessages)
            {
                if (imMessages.ContainsKey(e.CallId))
                    imMessages.Remove(e.CallId);
            }
        }
        /// <summary>
        /// On success the session is stored under its CallId if not already there, and queued as
        /// accepted. On failure nothing is queued.
        /// </summary>
        private AsyncCallback OnInitiateCompleted(LIOutgoingInstantMessage liOut, InitiateImSessionRequest initiateImSessionRequest)
        {
            return (AsyncCallback)delegate(IAsyncResult result)
            {
                try
                {
                    liOut.EndInitiate(result);
                    lock(imMessages)
                    {
                        if (!imMessages.ContainsKey(liOut.CallId))
                            imMessages.Add(liOut.CallId, liOut);
                    }
                    handler.AddAcceptedCall(liOut.CallId);
                }
                catch (Exception x)
                {
                    // A SIP 480 (Temporarily Unavailable) response removes any stored entry. Other
                    // failure responses are ignored without logging, and all other exceptions are
                    // logged along with the target URIs.
                    if (x is FailureResponseException)
                    {
                        SipResponseData responseData = (x as FailureResponseException).ResponseData;
                        if (responseData != null)
                        {
                            if (responseData.ResponseCode == 480)
                            {
                               lock(imMessages)
                               {
                                   if (imMessages.ContainsKey(liOut.CallId))
                                       imMessages.Remove(liOut.CallId);
                               }
                            }
                        }
                    }
                    else
                    {
                        log.Error(string.Format("{0} failed to initate IM session with {1}",
                            Endpoint.OwnerUri,
                            string.Join(", ", initiateImSessionRequest.Uris)),x);
                    }
                }
            };
        }
        void IncomingInstantMessageReceived(object sender, IncomingInstantMessageEventArgs e)
        { 
            log.DebugFormat("Received incoming IM from {0}",e.SipUri);
            // A known contact with no display name triggers an asynchronous presence query.
            // Senders outside the contact list are never queried.
            if(manager.HasContact(e.SipUri))
            {
                //If we have the contact display it -> else query and display returned data;
                if (string.IsNullOrEmpty(manager.GetContact(e.SipUri).DisplayName))
                {
                    log.DebugFormat("Display Name on {0} empty, sending Presence Query", e.SipUri);
                    QueryPresence(new QueryPresenceRequest()
                    {
                        Uris = new List<string>() 
                        { 
                            e.SipUri
                        }
                    });
                }
            }
            // The message is queued regardless of the query, stamped with the current time in UTC.
            handler.AddIMMessage(new IMMessage()
            {
                Call = e.CallId,
                DisplayName = e.DisplayName,
                SipURI = e.SipUri,
                Received = System.DateTime.Now.ToUniversalTime(),
                Content = e.MessageBody
            });
        }
        void RemoteComposingStateChanged(object sender, RemoteComposingStateEventArgs e)
        {
            // Each composing change is queued for the next GetConversationUpdates with its call id
            // and participant.
            RemoteComposing rc = new RemoteComposing(e.CallId, e.RemoteParticipant, e.ComposingState);
            handler.AddRemoteComposing(rc);
        }
        public void SendMessage(SendMessageRequest sendMessageRequest)
        {
            string call = sendMessageRequest.CallId;
            // An unknown call id throws ArgumentException, so the session must already be in
            // imMessages.
            if (IsInvalidSendMessageRequest(sendMessageRequest))
                throw new ArgumentException("Invalid Request");
            var im = imMessages[call];
            // Messages to a session that is not Established are dropped without error.
            if (im.IMState == InstantMessageState.Established)
            {
                im.BeginSendMessage(sendMessageRequest.Message, CreateCompletedRequestHandler(sendMessageRequest, im.EndSendMessage), null);
            }
        }
        public void EstablishClickToCall(EstablishClickToCallRequest request)
        {
            // Both the destination and the callback number are required; missing either ends the
            // call silently.
            if (string.IsNullOrEmpty(request.DestinationUri) || string.IsNullOrEmpty(request.CallBackPhoneNumber))
                return;
            // A destination without "sip:" is stripped of whitespace, run through the provisioned
            // dial rules, and prefixed with "tel:". SIP destinations pass through unchanged.
            if (!request.DestinationUri.StartsWith("sip:"))
            {
                string NormalizedDestinationPhoneURI = normHelper.GetNormalizedNumber(request.DestinationUri.RemoveAllWhiteSpacesFromString());
                 request.DestinationUri = "tel:" + NormalizedDestinationPhoneURI;
            }
            // The callback number gets "tel:" if missing and then loses all whitespace; for
            // example "555 0100" becomes "tel:5550100".
            if(!request.CallBackPhoneNumber.StartsWith("tel:"))
                request.CallBackPhoneNumber = "tel:" + request.CallBackPhoneNumber;
            request.CallBackPhoneNumber = request.CallBackPhoneNumber.RemoveAllWhiteSpacesFromString();
            LIAVClickToCall call = new LIAVClickToCall(Endpoint);
            call.BeginEstablishClickToCall(
                      request.CallBackPhoneNumber,
                      request.DestinationUri,
                      CreateCompletedRequestHandler(request, call.EndEstablishClickToCall),
                      call);
        }

        /// <summary>
        /// True when the call id is not in imMessages.
        /// </summary>
        private bool IsInvalidSendMessageRequest(SendMessageRequest sendMessageRequest)
        {
            return !imMessages.ContainsKey(sendMessageRequest.CallId) || sendMessageRequest == null;
        }
        public void TerminateImSession(TerminateSessionRequest terminateSessionRequest)
        {
            // A null id, an unknown id or a session not Established ends the call silently. The
            // entry is not removed from imMessages here.
            if (terminateSessionRequest.CallId != null)
            {
                if (imMessages.ContainsKey(terminateSessionRequest.CallId))
                {
                    LIInstantMessage im = imMessages[terminateSessionRequest.CallId];
                    if (im != null)
                    {
                        if (im.IMState == InstantMessageState.Established)
                            im.BeginTerminate(CreateCompletedRequestHandler(terminateSessionRequest, im.EndTerminate), null);
                    }
                }
            }
        }
        /// <summary>
        /// Composing state for a conversation
        /// </summary>
        /// <param name="request">NotifyComposingRequest instance</param>
        public void SetComposingState(NotifyComposingRequest request)
        {
            // Sets the local composing state on the session; null or unknown ids are ignored.
            if (request.CallId != null)
            {
                if (imMessages.ContainsKey(request.CallId))
                {
                    LIInstantMessage im = imMessages[request.CallId];
                    if (im != null)
                        im.SetComposingState(request.State);
                }
            }
        }
        /// <summary>
        /// Reports a decline message on a call
        /// </summary>
        /// <param name="request">DeclineIMRequest containing the call</param>
        public void DeclineIMRequest(DeclineIMRequest request)
        {
            // Declines an incoming session and forgets it. The entry must be an
            // LIIncomingInstantMessage, since outgoing ones cast to null.
            if (imMessages.ContainsKey(request.CallId))
            {
                LIIncomingInstantMessage im = imMessages[request.CallId] as LIIncomingInstantMessage;
                im.DeclineCall();
                lock(imMessages)
                {
                    imMessages.Remove(request.CallId);
                }
            }
        }
        /// <summary>
        /// Reports an asynchronous accept message on an incoming call
        /// </summary>
        /// <param name="acceptImSessionRequest">AcceptImSessionRequest containing the call</param>
        public void AcceptIncomingImCall(AcceptImSessionRequest acceptImSessionRequest)
        {
            if (imMessages.ContainsKey(acceptImSessionRequest.CallId))
            {
                LIIncomingInstantMessage im = imMessages[acceptImSessionRequest.CallId] as LIIncomingInstantMessage;
                if (im != null)
                {
                    try
                    {
                        im.IncomingInstantMessage += new IncomingInstantMessageHandler(IncomingInstantMessageReceived);
                        im.RemoteComposingStateChanged += new RemoteComposingStateHandler(RemoteComposingStateChanged);
                        im.InstantMessageCallTerminated += InstantMessageCallTerminated;
                        im.BeginAccept(CreateCompletedRequestHandler(acceptImSessionRequest, im.EndAccept), null);
                    }
                    catch (System.InvalidOperationException x)
                    {
                        // The session is reported as terminated so the client closes its view of
                        // it.
                        log.WarnFormat("Call {0} cannot be accepted because {1}", acceptImSessionRequest.CallId, x.Message);
                        handler.AddTerminatedCall(acceptImSessionRequest.CallId);
                        lock(imMessages)
                        {
                            if (imMessages.ContainsKey(acceptImSessionRequest.CallId))
                                imMessages.Remove(acceptImSessionRequest.CallId);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Here the handlers are attached after BeginAcceptConference returns. If that call throws
        /// InvalidOperationException, they are never attached and the session is dropped.
        /// </summary>
        public void AcceptIncomingConferenceImCall(AcceptImConferenceSessionRequest acceptImSessionRequest)
        {
            if (imMessages.ContainsKey(acceptImSessionRequest.CallId))
            {
                LIIncomingInstantMessage im = imMessages[acceptImSessionRequest.CallId] as LIIncomingInstantMessage;
                if (im != null)
                {
                    try
                    {
                        im.BeginAcceptConference(CreateCompletedRequestHandler(acceptImSessionRequest, im.EndAcceptConference), null);
                        im.IncomingInstantMessage += new IncomingInstantMessageHandler(IncomingInstantMessageReceived);
                        im.RemoteComposingStateChanged += new RemoteComposingStateHandler(RemoteComposingStateChanged);
                        im.InstantMessageCallTerminated += InstantMessageCallTerminated;
                    }
                    catch (System.InvalidOperationException x)
                    {
                        log.WarnFormat("Call {0} cannot be accepted because {1}", acceptImSessionRequest.CallId, x.Message);
                        handler.AddTerminatedCall(acceptImSessionRequest.CallId);
                        lock(imMessages)
                        {
                           if (imMessages.ContainsKey(acceptImSessionRequest.CallId))
                               imMessages.Remove(acceptImSessionRequest.CallId);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Invitees missing "sip:" get it prefixed; for example "bob@x" becomes "sip:bob@x".
        /// Unknown call ids are ignored.
        /// </summary>
        public void InviteParticipants(InviteParticipantsRequest inviteParticipantsRequest)
        {
            if (imMessages.ContainsKey(inviteParticipantsRequest.CallId))
            {
                List<string> sipUris = new List<string>();
                foreach (string uri in inviteParticipantsRequest.Uris)
                {
                    if (!uri.StartsWith("sip:"))
                        sipUris.Add("sip:" + uri);
                    else
                        sipUris.Add(uri);
                }
                LIInstantMessage im = imMessages[inviteParticipantsRequest.CallId];
                if (im != null)
                    im.BeginInviteParticipants(sipUris, CreateCompletedRequestHandler(inviteParticipantsRequest, im.EndInviteParticipants), null);
            }
        }
        /// <summary>
        /// Asks the session to remove the given participant; unknown ids are ignored.
        /// </summary>
        public void EjectParticipant(EjectParticipantRequest ejectParticipantRequest)
        {
            if (imMessages.ContainsKey(ejectParticipantRequest.CallId))
            {
                LIInstantMessage im = imMessages[ejectParticipantRequest.CallId];
                if (im != null)
                    im.BeginEjectParticipant(ejectParticipantRequest.Uri, CreateCompletedRequestHandler(ejectParticipantRequest, im.EndEjectParticipant), null);
            }
        }
        /// <summary>
        /// Asks the session to promote the given participant; unknown ids are ignored.
        /// </summary>
        public void PromoteParticipant(PromoteParticipantRequest promoteParticipantRequest)
        {
            if (imMessages.ContainsKey(promoteParticipantRequest.CallId))
            {
                LIInstantMessage im = imMessages[promoteParticipantRequest.CallId];
                if (im != null)
                    im.BeginPromoteParticipant(promoteParticipantRequest.Uri, CreateCompletedRequestHandler(promoteParticipantRequest, im.EndPromoteParticipant), null);
            }
        }
        /// <summary>
        /// Locks the conference behind the session; unknown ids are ignored.
        /// </summary>
        public void LockConference(LockConferenceRequest lockConferenceRequest)
        {
            if (imMessages.ContainsKey(lockConferenceRequest.CallId))
            {
                LIInstantMessage im = imMessages[lockConferenceRequest.CallId];
                if (im != null)
                    im.BeginLockConference(CreateCompletedRequestHandler(lockConferenceRequest, im.EndLockConference), null);
            }
        }
        /// <summary>
        /// Unlocks the conference behind the session; unknown ids are ignored.
        /// </summary>
        public void UnLockConference(UnLockConferenceRequest unLockConferenceRequest)
        {
            if (imMessages.ContainsKey(unLockConferenceRequest.CallId))
            {
                LIInstantMessage im = imMessages[unLockConferenceRequest.CallId];
                if (im != null)
                    im.BeginUnLockConference(CreateCompletedRequestHandler(unLockConferenceRequest, im.EndUnLockConference), null);
            }
        }
        public void UpdateContainer(UpdateContainerRequest updateContainerRequest)
        {
            // Builds one ContainerUpdateOperation for each requested member change, all aimed at
            // the same container id.
            List<ContainerUpdateOperation> operations = new List<ContainerUpdateOperation>();
            foreach (ContainerMemberUpdate update in updateContainerRequest.Updates)
            {
                ContainerUpdateOperation containerUpdateOperation = new ContainerUpdateOperation(updateContainerRequest.ContainerId);
                // For USERS and DOMAIN, any operation other than DELETE adds. For the
                // source-network types, any operation other than ADD deletes. Unknown member types
                // leave the operation empty.
                switch (update.Type)
                {
                    case ContainerMemberType.USERS:
                        if(update.Operation == ContainerMemberOperation.DELETE)
                            containerUpdateOperation.DeleteUri(update.Value);
                        else
                            containerUpdateOperation.AddUri(update.Value);
                        break;
                    case ContainerMemberType.DOMAIN:
                        if(update.Operation == ContainerMemberOperation.DELETE)
                            containerUpdateOperation.DeleteDomain(update.Value);
                        else
                            containerUpdateOperation.AddDomain(update.Value);
                        break;
                    case ContainerMemberType.OUTLOOK:
                        if (update.Operation == ContainerMemberOperation.ADD)
                            containerUpdateOperation.AddSourceNetwork(SourceNetwork.Outlook);
                        else
                            containerUpdateOperation.DeleteSourceNetwork(SourceNetwork.Outlook);
                        break;
                    case ContainerMemberType.REMOTEFEDERATED:
                        if (update.Operation == ContainerMemberOperation.ADD)
                            containerUpdateOperation.AddSourceNetwork(SourceNetwork.RemoteFederated);
                        else
                            containerUpdateOperation.DeleteSourceNetwork(SourceNetwork.RemoteFederated);
                        break;  
                    case ContainerMemberType.FEDERATED:
                        if (update.Operation == ContainerMemberOperation.ADD)
                            containerUpdateOperation.AddSourceNetwork(SourceNetwork.Federated);
                        else
                            containerUpdateOperation.DeleteSourceNetwork(SourceNetwork.Federated);
                        break;
                    case ContainerMemberType.INTERNAL:
                        if (update.Operation == ContainerMemberOperation.ADD)
                            containerUpdateOperation.AddSourceNetwork(SourceNetwork.SameEnterprise);
                        else
                            containerUpdateOperation.DeleteSourceNetwork(SourceNetwork.SameEnterprise);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
