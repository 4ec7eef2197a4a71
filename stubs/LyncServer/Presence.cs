// Stand-in for the presence part of Microsoft's UCMA API (Microsoft.Rtc.Collaboration.Presence)
// that the chat service (013) calls, served by the in-process Lync stand-in: what a user publishes
// (state, note, custom categories such as call-forwarding routing) is what that user's own endpoints
// are notified of and what other endpoints' queries and subscriptions see. Each user's contact card
// comes from the directory file the AD stand-in reads (the "ADDirectoryFile" appSetting).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Rtc.Collaboration.Presence
{
    public static class PresenceCategories
    {
        public const string ContactCard = "contactCard";
        public const string State = "state";
        public const string Services = "services";
        public const string Note = "note";
    }

    public abstract class PresenceCategory
    {
        protected PresenceCategory(string categoryName) { CategoryName = categoryName; }

        public string CategoryName { get; private set; }

        public abstract string GetCategoryDataXml();
    }

    public class CustomPresenceCategory : PresenceCategory
    {
        private readonly string xml;

        public CustomPresenceCategory(string categoryName, string categoryDataXml) : base(categoryName) { xml = categoryDataXml; }

        public override string GetCategoryDataXml() { return xml; }
    }

    public class Note : PresenceCategory
    {
        public Note(string message) : base(PresenceCategories.Note) { Message = message; }

        public string Message { get; private set; }

        public override string GetCategoryDataXml() { return new XElement("note", new XElement("body", Message ?? "")).ToString(); }
    }

    public enum PresenceAvailability { None, Online, Busy, DoNotDisturb, BeRightBack, Away, OffWork, Offline }

    public class LocalizedString
    {
        public LocalizedString(string value) : this(0, value) { }

        public LocalizedString(long lcid, string value) { Lcid = lcid; Value = value; }

        internal long Lcid { get; private set; }
        internal string Value { get; private set; }
    }

    public class PresenceActivity
    {
        public PresenceActivity(LocalizedString customText) { CustomText = customText; }

        internal LocalizedString CustomText { get; private set; }
    }

    /// <summary>A user state (what others see) or an endpoint state (this device is online).</summary>
    public class PresenceState : PresenceCategory
    {
        private readonly bool endpointState;

        private PresenceState(PresenceAvailability availability, bool endpointState) : base(PresenceCategories.State)
        {
            Availability = availability;
            this.endpointState = endpointState;
        }

        public PresenceAvailability Availability { get; private set; }
        public PresenceActivity Activity { get; set; }
        internal bool IsEndpointState { get { return endpointState; } }

        // Each read gives a new instance, so setting Activity on one changes no other.
        public static PresenceState UserAvailable { get { return new PresenceState(PresenceAvailability.Online, false); } }
        public static PresenceState UserAway { get { return new PresenceState(PresenceAvailability.Away, false); } }
        public static PresenceState UserBeRightBack { get { return new PresenceState(PresenceAvailability.BeRightBack, false); } }
        public static PresenceState UserBusy { get { return new PresenceState(PresenceAvailability.Busy, false); } }
        public static PresenceState UserDoNotDisturb { get { return new PresenceState(PresenceAvailability.DoNotDisturb, false); } }
        public static PresenceState UserOffline { get { return new PresenceState(PresenceAvailability.Offline, false); } }
        public static PresenceState UserOffWork { get { return new PresenceState(PresenceAvailability.OffWork, false); } }
        public static PresenceState EndpointOnline { get { return new PresenceState(PresenceAvailability.Online, true); } }

        public override string GetCategoryDataXml()
        {
            return new XElement("state", new XAttribute("type", endpointState ? "endpoint" : "user"),
                new XElement("availability", Availability),
                Activity == null ? null : new XElement("activity", new XAttribute("lcid", Activity.CustomText.Lcid), Activity.CustomText.Value)).ToString();
        }
    }

    public class PresenceCategoryWithMetaData
    {
        internal PresenceCategoryWithMetaData(PresenceCategory category) { Category = category; }

        public PresenceCategory Category { get; private set; }
    }

    public class PhoneNumber
    {
        public string PhoneType { get; internal set; }
        public string Uri { get; internal set; }
    }

    /// <summary>What the directory publishes for a user: display name and e-mail address.</summary>
    public class ContactCard
    {
        public string DisplayName { get; internal set; }
        public string PhotoUri { get; internal set; }
        public string PhotoHashValue { get; internal set; }
        public string EmailAddress { get; internal set; }
        public bool IsAllowedToShowPhoto { get; internal set; }
        public Collection<PhoneNumber> PhoneNumbers { get; internal set; }
        public string JobTitle { get; internal set; }
        public string IconUri { get; internal set; }

        /// <summary>
        /// The card of the directory user whose msRTCSIP-PrimaryUserAddress is the URI, read from the
        /// file the ADDirectoryFile setting names (relative to the program's folder); null for others.
        /// </summary>
        internal static ContactCard Of(string uri)
        {
            string file = ConfigurationManager.AppSettings["ADDirectoryFile"];
            if (string.IsNullOrEmpty(file)) return null;
            var user = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)).Root.Elements("user")
                .FirstOrDefault(u => Server.Same((string)u.Attribute("msRTCSIP-PrimaryUserAddress"), uri));
            // Only DisplayName and EmailAddress are filled here, so PhotoUri, JobTitle, IconUri
            // and PhoneNumbers (null, not an empty collection) always stay unset, unlike UCMA,
            // which fills the card from the contact card category the server publishes for the
            // user.
            return user == null ? null : new ContactCard { DisplayName = (string)user.Attribute("displayName"), EmailAddress = (string)user.Attribute("mail") };
        }
    }

    public class RemotePresentityNotification
    {
        public string PresentityUri { get; internal set; }
        public PresenceState AggregatedPresenceState { get; internal set; }
        public Note PersonalNote { get; internal set; }
        /// <summary>Nothing on this server publishes an out-of-office note.</summary>
        public Note OutOfOfficeNote { get; internal set; }
        public ContactCard ContactCard { get; internal set; }
    }

    public class RemotePresentitiesNotificationEventArgs : EventArgs
    {
        internal RemotePresentitiesNotificationEventArgs(List<RemotePresentityNotification> notifications) { Notifications = notifications; }

        public IEnumerable<RemotePresentityNotification> Notifications { get; private set; }
    }

    public class LocalPresentityNotificationEventArgs : EventArgs
    {
        internal LocalPresentityNotificationEventArgs(List<PresenceCategoryWithMetaData> all, PresenceState aggregated, Note note, ContactCard card)
        {
            AllCategories = all;
            AggregatedPresenceState = aggregated;
            PersonalNote = note;
            ContactCard = card;
        }

        public IEnumerable<PresenceCategoryWithMetaData> AllCategories { get; private set; }
        public PresenceState AggregatedPresenceState { get; private set; }
        public Note PersonalNote { get; private set; }
        /// <summary>
        /// This stub never assigns OutOfOfficeNote, so it is always null, unlike UCMA, which
        /// carries the user's published out-of-office note here.
        /// </summary>
        public Note OutOfOfficeNote { get; private set; }
        public ContactCard ContactCard { get; private set; }
    }

    /// <summary>Where a watcher comes from (all watchers here are on this server).</summary>
    [Flags]
    public enum SourceNetwork { Federated = 1, RemoteFederated = 2, SameEnterprise = 4, Outlook = 8 }

    public class Watcher
    {
        /// <summary>
        /// Every watcher here gets its URI as its display name and SameEnterprise as its network,
        /// whereas UCMA reports the display name and source network the server sends for each
        /// subscriber.
        /// </summary>
        internal Watcher(string id, bool acknowledged) { Id = id; DisplayName = id; IsAcknowledged = acknowledged; NetworkType = SourceNetwork.SameEnterprise; }

        public string Id { get; private set; }
        public string DisplayName { get; private set; }
        public SourceNetwork NetworkType { get; private set; }
        public bool IsAcknowledged { get; private set; }
    }

    public class SubscriberNotificationEventArgs : EventArgs
    {
        internal SubscriberNotificationEventArgs(List<Watcher> watchers) { WatcherList = watchers; }

        public IEnumerable<Watcher> WatcherList { get; private set; }
    }

    /// <summary>The signed-in user's own presence: publish, delete, acknowledge watchers.</summary>
    public class LocalOwnerPresence
    {
        private readonly LocalEndpoint endpoint;

        internal LocalOwnerPresence(LocalEndpoint endpoint) { this.endpoint = endpoint; }

        public event EventHandler<LocalPresentityNotificationEventArgs> PresenceNotificationReceived;
        public event EventHandler<SubscriberNotificationEventArgs> SubscriberNotificationReceived;

        /// <summary>A user state replaces the last one; any other category replaces the one of its name.</summary>
        public IAsyncResult BeginPublishPresence(IEnumerable<PresenceCategory> categories, AsyncCallback callback, object state)
        {
            var list = categories.ToList();
            return Op.Run(callback, state, () => Change(user =>
            {
                foreach (var category in list)
                {
                    // An endpoint state such as EndpointOnline is accepted but dropped: it is
                    // neither stored nor aggregated. In UCMA, published endpoint states take part
                    // in the user's aggregated presence.
                    var presence = category as PresenceState;
                    if (presence == null) user.Categories[category.CategoryName] = category;
                    else if (!presence.IsEndpointState) user.State = presence;
                }
            }));
        }

        public void EndPublishPresence(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginDeletePresence(IEnumerable<PresenceCategory> categories, AsyncCallback callback, object state)
        {
            var list = categories.ToList();
            return Op.Run(callback, state, () => Change(user =>
            {
                foreach (var category in list)
                {
                    if (category is PresenceState) { if (user.State == category) user.State = null; }
                    else user.Categories.Remove(category.CategoryName);
                }
            }));
        }

        public void EndDeletePresence(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginAcknowledgeSubscriber(string subscriberUri, AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                lock (endpoint.Platform.Sync)
                {
                    endpoint.RequireEstablished();
                    endpoint.Platform.User(endpoint.OwnerUri).Watchers[subscriberUri] = true;
                }
            });
        }

        public void EndAcknowledgeSubscriber(IAsyncResult result) { Op.End(result); }

        private void Change(Action<UserData> change)
        {
            lock (endpoint.Platform.Sync)
            {
                endpoint.RequireEstablished();
                change(endpoint.Platform.User(endpoint.OwnerUri));
            }
            endpoint.Platform.PresenceChanged(endpoint.OwnerUri);
        }

        internal void Raise(LocalPresentityNotificationEventArgs e)
        {
            var handler = PresenceNotificationReceived;
            if (handler != null) handler(this, e);
        }

        internal void RaiseSubscribers(SubscriberNotificationEventArgs e)
        {
            var handler = SubscriberNotificationReceived;
            if (handler != null) handler(this, e);
        }
    }

    public class PresenceServices
    {
        private readonly LocalEndpoint endpoint;

        internal PresenceServices(LocalEndpoint endpoint) { this.endpoint = endpoint; }

        /// <summary>One notification per distinct target, holding the requested categories.</summary>
        public IAsyncResult BeginPresenceQuery(IEnumerable<string> targets, string[] categories,
            EventHandler<RemotePresentitiesNotificationEventArgs> queryResultHandler, AsyncCallback callback, object state)
        {
            var uris = targets.ToList();
            return Op.RunFor(callback, state, () =>
            {
                List<RemotePresentityNotification> found;
                lock (endpoint.Platform.Sync)
                {
                    endpoint.RequireEstablished();
                    found = uris.Distinct(StringComparer.OrdinalIgnoreCase).Select(u => endpoint.Platform.Notification(u, categories)).ToList();
                }
                if (queryResultHandler != null) queryResultHandler(this, new RemotePresentitiesNotificationEventArgs(found));
                return found;
            });
        }

        public IEnumerable<RemotePresentityNotification> EndPresenceQuery(IAsyncResult result)
        {
            return Op.End<IEnumerable<RemotePresentityNotification>>(result);
        }
    }

    public enum RemotePresenceViewSubscriptionMode { Default, Persistent }

    public class RemotePresenceViewSettings
    {
        public RemotePresenceViewSubscriptionMode SubscriptionMode { get; set; }
    }

    public class RemotePresentitySubscriptionTarget
    {
        public RemotePresentitySubscriptionTarget(string uri) { Address = new Microsoft.Rtc.Signaling.RealTimeAddress(uri); }

        public Microsoft.Rtc.Signaling.RealTimeAddress Address { get; private set; }
    }

    public class RemoteSubscriptionStateChangedEventArgs : EventArgs
    {
        internal RemoteSubscriptionStateChangedEventArgs(List<string> subscribed) { Subscribed = subscribed; }

        internal List<string> Subscribed { get; private set; }
    }

    /// <summary>Watches other users' presence: notified at once and on every change they publish.</summary>
    public class RemotePresenceView
    {
        private readonly List<string> targets = new List<string>();
        private bool terminated;
        internal readonly LocalEndpoint Endpoint;

        /// <summary>
        /// The settings argument is ignored, so a Persistent subscription mode behaves the same as
        /// Default here, unlike UCMA, where the mode sets how the view subscribes.
        /// </summary>
        public RemotePresenceView(LocalEndpoint endpoint, RemotePresenceViewSettings settings)
        {
            Endpoint = endpoint;
            lock (endpoint.Platform.Sync) endpoint.Platform.Views.Add(this);
        }

        public object ApplicationContext { get; set; }

        public event EventHandler<RemotePresentitiesNotificationEventArgs> PresenceNotificationReceived;
        public event EventHandler<RemoteSubscriptionStateChangedEventArgs> SubscriptionStateChanged;

        public void StartSubscribingToPresentities(IEnumerable<RemotePresentitySubscriptionTarget> subscriptionTargets)
        {
            var added = new List<string>();
            lock (Endpoint.Platform.Sync)
            {
                if (terminated) throw new InvalidOperationException("The presence view is terminated.");
                foreach (var target in subscriptionTargets)
                    if (!targets.Contains(target.Address.Uri, StringComparer.OrdinalIgnoreCase))
                    {
                        targets.Add(target.Address.Uri);
                        added.Add(target.Address.Uri);
                    }
            }
            if (added.Count > 0) Server.Post(() => Subscribed(added));
        }

        /// <summary>Sends the current presence of new targets and tells them who watches.</summary>
        private void Subscribed(List<string> added)
        {
            var platform = Endpoint.Platform;
            var told = new List<Action>();
            List<RemotePresentityNotification> now;
            lock (platform.Sync)
            {
                now = added.Select(u => platform.Notification(u, Endpoint.SubscriptionCategories)).ToList();
                foreach (var uri in added)
                {
                    var watchers = platform.User(uri).Watchers;
                    bool acknowledged;
                    if (!watchers.TryGetValue(Endpoint.OwnerUri, out acknowledged)) watchers[Endpoint.OwnerUri] = false;
                    var args = new SubscriberNotificationEventArgs(new List<Watcher> { new Watcher(Endpoint.OwnerUri, acknowledged) });
                    foreach (var watched in platform.EndpointsOf(uri))
                    {
                        var owner = watched.LocalOwnerPresence;
                        told.Add(() => owner.RaiseSubscribers(args));
                    }
                }
            }
            var state = SubscriptionStateChanged;
            if (state != null) state(this, new RemoteSubscriptionStateChangedEventArgs(added));
            Raise(new RemotePresentitiesNotificationEventArgs(now));
            foreach (var action in told) Server.Guard(action);
        }

        public void StartUnsubscribingToPresentities(IEnumerable<string> uris)
        {
            lock (Endpoint.Platform.Sync)
                foreach (var uri in uris.ToList()) targets.RemoveAll(t => Server.Same(t, uri));
        }

        public ICollection<string> GetPresentities()
        {
            lock (Endpoint.Platform.Sync) return targets.ToList();
        }

        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                lock (Endpoint.Platform.Sync)
                {
                    terminated = true;
                    targets.Clear();
                    Endpoint.Platform.Views.Remove(this);
                }
            });
        }

        public void EndTerminate(IAsyncResult result) { Op.End(result); }

        internal bool Watches(string uri) { return !terminated && targets.Any(t => Server.Same(t, uri)); }

        internal void Raise(RemotePresentitiesNotificationEventArgs e)
        {
            var handler = PresenceNotificationReceived;
            if (handler != null && !terminated) handler(this, e);
        }
    }

    /// <summary>Changes to one of the user's access-level containers (collected; this server keeps no containers).</summary>
    public class ContainerUpdateOperation
    {
        private readonly List<string> changes = new List<string>();

        public ContainerUpdateOperation(int containerId) { ContainerId = containerId; }

        internal int ContainerId { get; private set; }
        internal IList<string> Changes { get { return changes; } }

        public void AddUri(string uri) { changes.Add("+uri " + uri); }
        public void DeleteUri(string uri) { changes.Add("-uri " + uri); }
        public void AddDomain(string domain) { changes.Add("+domain " + domain); }
        public void DeleteDomain(string domain) { changes.Add("-domain " + domain); }
        public void AddSourceNetwork(SourceNetwork network) { changes.Add("+network " + network); }
        public void DeleteSourceNetwork(SourceNetwork network) { changes.Add("-network " + network); }
    }

    public class NormalizationRule
    {
        public string Pattern { get; internal set; }
        public string Translation { get; internal set; }
    }

    public class LocationProfile
    {
        public IEnumerable<NormalizationRule> NormalizationRules { get; internal set; }
    }

    /// <summary>What the server provisions for the user; no location profile here.</summary>
    public class ProvisioningData
    {
        public LocationProfile LocationProfileConfiguration { get; internal set; }
    }
}
