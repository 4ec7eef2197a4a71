/*
 * Keeps a local contact and group cache in step with the server for one signed-in user endpoint.
 * The constructor creates a remote presence view and then subscribes to the endpoint's contact
 * group services. Each contact group notification updates the cache first. It then starts presence
 * subscriptions for added or updated contacts that the view does not hold yet, and drops
 * subscriptions for removed contacts. Presence notifications and the results of explicit presence
 * queries feed the same cache, and the presence view is terminated once the contact group
 * subscription ends.
 */
using log4net;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Log;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using Microsoft.Rtc.Collaboration.Presence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DRANOTRA.Kernel.Chat.Impl
{
    public class ContactListManager
    {
        /// <summary>
        /// Used only to record failures raised inside asynchronous callbacks and subscription
        /// calls.
        /// </summary>
        private static readonly ILog log =
                    LogManagerWrapper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // sign-in user endpoint
        private UserEndpoint userEndpoint;

        // the view used to subscribe to remote presence
        private RemotePresenceView presenceView;

        // a cache for group/contact
        private ContactGroupCache contactGroupCache;

        /// <summary>
        /// Returns the same instance that the event handlers change, so callers see updates made on
        /// callback threads.
        /// </summary>
        public ContactGroupCache Cache
        {
            get { return this.contactGroupCache; }
        }

        /// <summary>
        /// The presence view has to exist before the contact group subscription starts, because the
        /// contact group notification handler uses presenceView without a null check.
        /// </summary>
        public ContactListManager(UserEndpoint endpoint)
        {
            this.userEndpoint = endpoint;
            this.contactGroupCache = new ContactGroupCache();

            this.RegisterRemotePresenceSettings();

            this.RegisterContactGroupSettings();
        }

        private void RegisterRemotePresenceSettings()
        {
            var rpvs = new RemotePresenceViewSettings();
            // No subscription mode is chosen beyond the default, and the view starts with no
            // presentities until contact group notifications add them.
            rpvs.SubscriptionMode = RemotePresenceViewSubscriptionMode.Default;
            this.presenceView = new RemotePresenceView(this.userEndpoint, rpvs);

            // Both handlers are attached before any presentity is subscribed, so the first
            // notifications reach the cache.
            this.presenceView.SubscriptionStateChanged += OnPresenceSubscriptionChanged;
            this.presenceView.PresenceNotificationReceived += OnPresenceNotificationReceived;
        }

        private void RegisterContactGroupSettings()
        {
            // The handlers are attached before BeginSubscribe so that notifications raised by the
            // new subscription are not missed.
            this.userEndpoint.ContactGroupServices.NotificationReceived += OnContactGroupNotificationReceived;
            this.userEndpoint.ContactGroupServices.SubscriptionStateChange += OnSubscriptionStateChanged;

            var gs = this.userEndpoint.ContactGroupServices;
            try
            {
                // Errors raised while starting the subscription are caught here; errors from
                // EndSubscribe are logged on the callback thread.
                gs.BeginSubscribe(result =>
                {
                    try
                    {
                        // Under the Begin/End pattern, EndSubscribe rethrows any failure of the
                        // asynchronous subscribe, so it is logged here and not propagated.
                        gs.EndSubscribe(result);
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to subscribe to ContactGroupServices", e);
                    }
                }, null);
            }
            catch (Exception e)
            {
                log.Error("Failed to subscribe to ContactGroupServices", e);
            }
        }

        /**
         * Handle the presence subscription state changed event
         */
        private void OnPresenceSubscriptionChanged(object sender, RemoteSubscriptionStateChangedEventArgs e)
        {
        }

        /**
         * Handle the presence notification received event. Update the cache
         */
        private void OnPresenceNotificationReceived(
            object sender, RemotePresentitiesNotificationEventArgs e)
        {
            // Remote presence changes for subscribed contacts go straight into the cache.
            this.contactGroupCache.UpdateCache(e);
        }

        /**
         * Wrapper for update the Cache for the LocalPresentityNotificationEventArgs
         */
        public void UpdateSelf(LocalPresentityNotificationEventArgs e, string uri)
        {
            // The uri tells the cache which entry the local presence notification belongs to.
            this.contactGroupCache.UpdateCache(e, uri);
        }

        /**
         * Wrapper for update the local cache for the LIContact
         */
        public void UpdateSelf(LIContact contact)
        {
            this.contactGroupCache.UpdateCache(contact);
        }

        /// <summary>
        /// Also receives the results of QueryPresence, so queried presence and pushed presence are
        /// stored the same way.
        /// </summary>
        public void UpdateCache(IEnumerable<RemotePresentityNotification> collection)
        {
            this.contactGroupCache.UpdateCache(collection);
        }

        /**
         * Wrapper for the retrieve the list of the group
         */
        public List<LIContactGroup> GetGroups()
        {
            return this.contactGroupCache.GetGroups();
        }

        /**
         * Wrapper for retrieve the contacts in the specified group
         */
        public List<LIContact> GetContactsInGroup(int groupId)
        {
            // The group id is passed on unchanged, and the cache decides what an unknown id
            // returns.
            return this.contactGroupCache.getContactsInGroup(groupId);
        }

        /**
         * Receive the SubscriptionStateChange event
         */
        private void OnSubscriptionStateChanged(
            object sender, PresenceSubscriptionStateChangedEventArgs e)
        {
            // Only the Terminated state is acted on, and every other state change is ignored.
            if (e.State == CollaborationSubscriptionState.Terminated)
            {
                // subscription to contact group services is terminated, terminate the presence view
                var view = this.presenceView;
                if (view != null)
                {
                    try
                    {
                        // The try block covers only the synchronous start of termination, and
                        // EndTerminate runs later on the callback.
                        view.BeginTerminate(result => view.EndTerminate(result), view);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Failed to terminate PresenceView", ex);
                    }
                }
            }
        }

        /**
         * Receive the remote contact group notifications
         */
        private void OnContactGroupNotificationReceived(
            object sender, ContactGroupNotificationEventArgs e)
        {
            // update the contactGroupCache first
            this.contactGroupCache.UpdateCache(e);

            // Both lists are rebuilt for each notification and hold only the changes it carries.
            List<RemotePresentitySubscriptionTarget> newAddedContacts =
                            new List<RemotePresentitySubscriptionTarget>();
            List<string> removedContacts = new List<string>();

            // update the presenceView, start subscribing presence information for new added contacts,
            // and unsubscribing removed contacts
            foreach (var item in e.Contacts)
            {
                // Update is treated like Add, so a contact first seen in an update still gets
                // subscribed, and the Contains check avoids subscribing twice. For example, with A
                // added and already in the view, B updated and not in the view, and C removed, the
                // result is newAddedContacts = [B] and removedContacts = [C].
                if (item.Operation == PublishOperation.Add || item.Operation == PublishOperation.Update)
                {
                    if (!this.presenceView.GetPresentities().Contains(item.Item.Uri))
                        newAddedContacts.Add(new RemotePresentitySubscriptionTarget(item.Item.Uri));
                }

                if (item.Operation == PublishOperation.Remove)
                {
                    removedContacts.Add(item.Item.Uri);
                }
            }

            // An empty list skips the subscribe call and the query.
            if (newAddedContacts.Count > 0)
            {
                this.presenceView.StartSubscribingToPresentities(newAddedContacts);

                // if ContactGroupNotificationEventArgs.IsFullNotification equals to true,
                // query the presence for all these contacts directly
                if (e.IsFullNotification)
                    QueryPresence(newAddedContacts.Select(rpt => rpt.Address.Uri.ToString()));
            }

            if (removedContacts.Count > 0)
            {
                // Removed contacts are dropped from the presence view, but the cache entries were
                // already handled by the UpdateCache call above.
                this.presenceView.StartUnsubscribingToPresentities(removedContacts);
            }
        }

        /**
         * Query presence for the specified users
         */
        private void QueryPresence(IEnumerable<string> userSips)
        {
            // These are the presence categories requested for each queried user.
            var memberTypes = new string[] { "contactCard", "state", "note", "services" };

            // Queries only the contacts just added. The array is built before the call so that the
            // lazy Select is evaluated once.
            this.userEndpoint.PresenceServices.BeginPresenceQuery(
                userSips.ToArray(),
                memberTypes,
                null,
                result =>
                {
                    // Handles the presence query result.
                    // Update the cache
                    try
                    {
                        // EndPresenceQuery returns the query's presence notifications, and they
                        // are stored through the same path used for pushed updates.
                        UpdateCache(
                            this.userEndpoint.PresenceServices.EndPresenceQuery(result)
                        );
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to Query Presence async", e);
                    }
                },
                null
            );
        }

        internal bool HasContact(string uri)
        {
            return this.contactGroupCache.HasContact(uri);
        }

        internal LIContact GetContact(string uri)
        {
            return this.contactGroupCache.GetContact(uri);
        }

        internal List<int> GetContactGroups(string uri)
        {
            return this.contactGroupCache.GetContactGroups(uri);
        }

        /// <summary>
        /// The flag and the owner uri are passed to the cache unchanged.
        /// </summary>
        internal void UpdateVoiceSettings(bool isEvEnabled, string ownerUri)
        {
            this.contactGroupCache.UpdateVoiceSettings(isEvEnabled, ownerUri);
        }
    }
}
