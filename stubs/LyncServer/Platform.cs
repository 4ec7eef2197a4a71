// Stand-in for the Lync/OCS server and the platform and endpoint classes of Microsoft's UCMA API
// (Microsoft.Rtc.Collaboration) that the chat service (013) calls. One CollaborationPlatform is one
// in-process server: the user endpoints established on it see each other, and it keeps each user's
// published presence, contact list and IM sessions for as long as it runs. Begin/End pairs complete
// on pool threads, as UCMA's do.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    internal static class Server
    {
        internal static void Post(Action action) { ThreadPool.QueueUserWorkItem(_ => Guard(action)); }

        /// <summary>A handler that throws is reported, not allowed to end the process.</summary>
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Trace.TraceError("Lync stand-in: a handler failed: {0}", e); }
        }

        internal static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>The IAsyncResult of every Begin method; End waits for it and rethrows its failure.</summary>
    internal sealed class Op : IAsyncResult
    {
        private readonly AsyncCallback callback;
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private object result;
        private Exception error;
        private bool completed;

        internal Op(AsyncCallback callback, object state) { this.callback = callback; AsyncState = state; }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get { lock (done) return completed; } }

        internal static Op Run(AsyncCallback callback, object state, Action work)
        {
            return RunFor(callback, state, () => { work(); return null; });
        }

        internal static Op RunFor(AsyncCallback callback, object state, Func<object> work)
        {
            var op = new Op(callback, state);
            Server.Post(() =>
            {
                object value = null;
                Exception failure = null;
                try { value = work(); }
                catch (Exception e) { failure = e; }
                op.Complete(value, failure);
            });
            return op;
        }

        /// <summary>Only the first completion counts; the callback runs on the completing thread.</summary>
        internal void Complete(object value, Exception failure)
        {
            lock (done)
            {
                if (completed) return;
                completed = true;
                result = value;
                error = failure;
            }
            done.Set();
            if (callback != null) Server.Guard(() => callback(this));
        }

        internal static T End<T>(IAsyncResult asyncResult)
        {
            var op = asyncResult as Op;
            if (op == null) throw new ArgumentException("The result was not returned by this object's Begin method.");
            op.done.WaitOne();
            if (op.error != null) throw op.error;
            return (T)op.result;
        }

        internal static void End(IAsyncResult asyncResult) { End<object>(asyncResult); }
    }

    /// <summary>What the server keeps for one user while the platform runs.</summary>
    internal class UserData
    {
        internal UserData(string uri) { Uri = uri; }

        internal readonly string Uri;
        /// <summary>The last user state published (null: none, so a signed-in user shows available).</summary>
        internal PresenceState State;
        internal readonly Dictionary<string, PresenceCategory> Categories = new Dictionary<string, PresenceCategory>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Who watches this user's presence, and whether the user acknowledged them.</summary>
        internal readonly Dictionary<string, bool> Watchers = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Contact> Contacts = new Dictionary<string, Contact>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<int, Group> Groups = new Dictionary<int, Group>();
        internal int NextGroupId = 1;
    }

    public class ServerPlatformSettings
    {
        public ServerPlatformSettings(string userAgent, string localhost, int port, string gruu, X509Certificate2 certificate)
        {
            // The in-process server needs no listening port or certificate; these only name it.
            Name = string.Format("{0} on {1}:{2} ({3})", userAgent, localhost, port, gruu);
        }

        internal string Name { get; private set; }
    }

    /// <summary>The chat code picks the format by number.</summary>
    public enum InstantMessagingFormat { }

    public enum InstantMessageConsumptionMode { Express }

    public class InstantMessagingFlowTemplate
    {
        public InstantMessagingFlowTemplate(InstantMessagingFormat format) { Format = format; }

        internal InstantMessagingFormat Format { get; private set; }
        public InstantMessageConsumptionMode MessageConsumptionMode { get; set; }
    }

    public class CollaborationPlatform
    {
        private readonly ServerPlatformSettings settings;
        private readonly Dictionary<string, UserData> users = new Dictionary<string, UserData>(StringComparer.OrdinalIgnoreCase);
        private bool started;
        internal readonly object Sync = new object();
        internal readonly List<LocalEndpoint> Endpoints = new List<LocalEndpoint>();
        internal readonly List<RemotePresenceView> Views = new List<RemotePresenceView>();

        public CollaborationPlatform(ServerPlatformSettings settings)
        {
            this.settings = settings;
            CallRecords = new List<string>();
        }

        public InstantMessagingFlowTemplate InstantMessagingSettings { get; set; }

        /// <summary>
        /// Server side only: every audio/video call transferred on this platform, as
        /// "owner: first leg -> transfer target" (telephony itself is not rebuilt).
        /// </summary>
        public List<string> CallRecords { get; private set; }

        public IAsyncResult BeginStartup(AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                lock (Sync)
                {
                    if (started) throw new InvalidOperationException("The platform is already started.");
                    started = true;
                }
                Trace.TraceInformation("Lync stand-in started: {0}", settings.Name);
            });
        }

        public void EndStartup(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginShutdown(AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                List<LocalEndpoint> left;
                lock (Sync)
                {
                    started = false;
                    left = Endpoints.ToList();
                }
                foreach (var endpoint in left)
                    endpoint.EndTerminate(endpoint.BeginTerminate(null, null));
            });
        }

        public void EndShutdown(IAsyncResult result) { Op.End(result); }

        internal bool IsStarted { get { return started; } }

        internal UserData User(string uri)
        {
            UserData user;
            if (!users.TryGetValue(uri, out user)) users[uri] = user = new UserData(uri);
            return user;
        }

        internal List<LocalEndpoint> EndpointsOf(string uri)
        {
            return Endpoints.Where(e => Server.Same(e.OwnerUri, uri)).ToList();
        }

        /// <summary>Offline without an established endpoint; else the last user state, or available.</summary>
        internal PresenceState Aggregate(string uri)
        {
            if (EndpointsOf(uri).Count == 0) return PresenceState.UserOffline;
            return User(uri).State ?? PresenceState.UserAvailable;
        }

        /// <summary>What a query or subscription for these categories sees of a user (under Sync).</summary>
        internal RemotePresentityNotification Notification(string uri, ICollection<string> categories)
        {
            Func<string, bool> wanted = c => categories == null || categories.Count == 0 || categories.Contains(c, StringComparer.OrdinalIgnoreCase);
            PresenceCategory note;
            User(uri).Categories.TryGetValue(PresenceCategories.Note, out note);
            return new RemotePresentityNotification
            {
                PresentityUri = uri,
                AggregatedPresenceState = wanted(PresenceCategories.State) ? Aggregate(uri) : null,
                PersonalNote = wanted(PresenceCategories.Note) ? note as Note : null,
                ContactCard = wanted(PresenceCategories.ContactCard) ? ContactCard.Of(uri) : null
            };
        }

        /// <summary>Tells the user's own endpoints and every view watching the user (call outside Sync).</summary>
        internal void PresenceChanged(string uri)
        {
            var raise = new List<Action>();
            lock (Sync)
            {
                var user = User(uri);
                var all = user.Categories.Values.ToList();
                if (user.State != null) all.Add(user.State);
                PresenceCategory note;
                user.Categories.TryGetValue(PresenceCategories.Note, out note);
                var card = ContactCard.Of(uri);
                foreach (var endpoint in EndpointsOf(uri))
                {
                    var args = new LocalPresentityNotificationEventArgs(all.Select(c => new PresenceCategoryWithMetaData(c)).ToList(), Aggregate(uri), note as Note, card);
                    var owner = endpoint.LocalOwnerPresence;
                    raise.Add(() => owner.Raise(args));
                }
                foreach (var view in Views.Where(v => v.Watches(uri)))
                {
                    var args = new RemotePresentitiesNotificationEventArgs(new List<RemotePresentityNotification> { Notification(uri, view.Endpoint.SubscriptionCategories) });
                    var target = view;
                    raise.Add(() => target.Raise(args));
                }
            }
            foreach (var action in raise) Server.Post(action);
        }
    }

    public enum LocalEndpointState { Idle, Establishing, Established, Terminating, Terminated }

    public class LocalEndpointStateChangedEventArgs : EventArgs
    {
        internal LocalEndpointStateChangedEventArgs(LocalEndpointState previous, LocalEndpointState state) { PreviousState = previous; State = state; }

        public LocalEndpointState PreviousState { get; private set; }
        public LocalEndpointState State { get; private set; }
    }

    public delegate void IncomingCallDelegate<TCall>(object sender, CallReceivedEventArgs<TCall> e) where TCall : Call;

    public class CallReceivedEventArgs<TCall> : EventArgs where TCall : Call
    {
        internal CallReceivedEventArgs(TCall call, ToastMessage toast, ConversationParticipant remote) { Call = call; ToastMessage = toast; RemoteParticipant = remote; }

        public TCall Call { get; private set; }
        public ToastMessage ToastMessage { get; private set; }
        public ConversationParticipant RemoteParticipant { get; private set; }
    }

    public abstract class LocalEndpoint
    {
        private readonly Dictionary<Type, Delegate> incoming = new Dictionary<Type, Delegate>();
        internal readonly CollaborationPlatform Platform;
        /// <summary>The presence categories this endpoint's views receive.</summary>
        internal readonly List<string> SubscriptionCategories;

        internal LocalEndpoint(CollaborationPlatform platform, string ownerUri, List<string> subscriptionCategories)
        {
            if (platform == null) throw new ArgumentNullException("platform");
            new RealTimeAddress(ownerUri);
            Platform = platform;
            OwnerUri = ownerUri;
            SubscriptionCategories = subscriptionCategories;
            InnerEndpoint = new SipEndpoint();
            LocalOwnerPresence = new LocalOwnerPresence(this);
            PresenceServices = new PresenceServices(this);
        }

        public string OwnerUri { get; private set; }
        public LocalEndpointState State { get; private set; }
        public SipEndpoint InnerEndpoint { get; private set; }
        public LocalOwnerPresence LocalOwnerPresence { get; private set; }
        public PresenceServices PresenceServices { get; private set; }

        public event EventHandler<LocalEndpointStateChangedEventArgs> StateChanged;
        public event EventHandler<ConferenceInvitationReceivedEventArgs> ConferenceInvitationReceived;

        public void RegisterForIncomingCall<TCall>(IncomingCallDelegate<TCall> handler) where TCall : Call
        {
            lock (incoming) incoming[typeof(TCall)] = handler;
        }

        public void UnregisterForIncomingCall<TCall>(IncomingCallDelegate<TCall> handler) where TCall : Call
        {
            lock (incoming)
            {
                Delegate current;
                if (incoming.TryGetValue(typeof(TCall), out current) && current.Equals(handler)) incoming.Remove(typeof(TCall));
            }
        }

        internal IncomingCallDelegate<TCall> Handler<TCall>() where TCall : Call
        {
            lock (incoming)
            {
                Delegate handler;
                return incoming.TryGetValue(typeof(TCall), out handler) ? (IncomingCallDelegate<TCall>)handler : null;
            }
        }

        internal void RaiseInvitation(ConferenceInvitationReceivedEventArgs e)
        {
            var handler = ConferenceInvitationReceived;
            if (handler != null) handler(this, e);
        }

        internal void RequireEstablished()
        {
            if (State != LocalEndpointState.Established)
                throw new InvalidOperationException(string.Format("The endpoint {0} is {1}, not established.", OwnerUri, State));
        }

        /// <summary>Registers the endpoint on the server under its owner's URI.</summary>
        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                lock (Platform.Sync)
                {
                    if (!Platform.IsStarted) throw new InvalidOperationException("The platform has not been started.");
                    if (State != LocalEndpointState.Idle) throw new InvalidOperationException("The endpoint is " + State + ".");
                    // The state goes straight from Idle to Established, and StateChanged is raised
                    // once, with Idle as the previous state. UCMA instead passes through
                    // Establishing and raises StateChanged for each step.
                    State = LocalEndpointState.Established;
                    Platform.Endpoints.Add(this);
                    Established(Platform.User(OwnerUri));
                }
                RaiseState(LocalEndpointState.Idle);
                Platform.PresenceChanged(OwnerUri);
            });
        }

        public void EndEstablish(IAsyncResult result) { Op.End(result); }

        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            return Op.Run(callback, state, () =>
            {
                LocalEndpointState previous;
                lock (Platform.Sync)
                {
                    previous = State;
                    if (previous == LocalEndpointState.Terminated) return;
                    // Terminating is skipped here: the state goes directly to Terminated and
                    // StateChanged fires once. UCMA moves the endpoint through Terminating before
                    // Terminated.
                    State = LocalEndpointState.Terminated;
                    Platform.Endpoints.Remove(this);
                    Platform.Views.RemoveAll(v => v.Endpoint == this);
                }
                RaiseState(previous);
                Terminated();
                Platform.PresenceChanged(OwnerUri);
            });
        }

        public void EndTerminate(IAsyncResult result) { Op.End(result); }

        internal virtual void Established(UserData user) { }

        internal virtual void Terminated() { }

        private void RaiseState(LocalEndpointState previous)
        {
            var handler = StateChanged;
            if (handler != null) handler(this, new LocalEndpointStateChangedEventArgs(previous, State));
        }
    }

    public class UserEndpointSettings
    {
        /// <summary>
        /// The serverFqdn argument is ignored, because every endpoint lives on the in-process
        /// platform. UCMA uses it as the server the endpoint registers with.
        /// </summary>
        public UserEndpointSettings(string ownerUri, string serverFqdn)
        {
            OwnerUri = ownerUri;
            Presence = new UserEndpointPresenceSettings();
        }

        public string OwnerUri { get; private set; }
        /// <summary>When set, the endpoint publishes Presence.UserPresenceState as it signs in.</summary>
        public bool AutomaticPresencePublicationEnabled { get; set; }
        public string EndpointUserAgent { get; set; }
        public UserEndpointPresenceSettings Presence { get; private set; }
    }

    public class UserEndpointPresenceSettings
    {
        internal UserEndpointPresenceSettings()
        {
            PreferredServiceCapabilities = new PreferredServiceCapabilities();
            RemotePresenceSubscriptionCategories = new List<string> { PresenceCategories.ContactCard, PresenceCategories.State, PresenceCategories.Note, PresenceCategories.Services };
        }

        public PreferredServiceCapabilities PreferredServiceCapabilities { get; private set; }
        public List<string> RemotePresenceSubscriptionCategories { get; private set; }
        public PresenceState UserPresenceState { get; set; }
    }

    public enum CapabilitySupport { Available, Required }

    public class PreferredServiceCapabilities
    {
        public CapabilitySupport AudioSupport { get; set; }
        public CapabilitySupport VideoSupport { get; set; }
        public CapabilitySupport ApplicationSharingSupport { get; set; }
        public CapabilitySupport InstantMessagingSupport { get; set; }
    }

    public class UserEndpoint : LocalEndpoint
    {
        private readonly UserEndpointSettings settings;

        public UserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
            : base(platform, settings.OwnerUri, settings.Presence.RemotePresenceSubscriptionCategories)
        {
            this.settings = settings;
            ContactGroupServices = new ContactGroupServices(this);
        }

        public ContactGroupServices ContactGroupServices { get; private set; }

        // This server provisions no unified messaging, enterprise voice or phone line for anyone.
        public bool UmEnabled { get { return false; } }
        public string TelephonyMode { get { return string.Empty; } }
        public string OwnerPhoneUri { get { return null; } }

        /// <summary>The host part of the owner's SIP URI.</summary>
        public string DefaultDomain
        {
            get { return OwnerUri.Substring(OwnerUri.IndexOf('@') + 1).Split(';')[0]; }
        }

        /// <summary>No location profile (and so no dial-plan normalization rules) is provisioned here.</summary>
        public IAsyncResult BeginGetProvisioningData(AsyncCallback callback, object state)
        {
            return Op.RunFor(callback, state, () => { RequireEstablished(); return new ProvisioningData(); });
        }

        public ProvisioningData EndGetProvisioningData(IAsyncResult result) { return Op.End<ProvisioningData>(result); }

        internal override void Established(UserData user)
        {
            if (settings.AutomaticPresencePublicationEnabled && settings.Presence.UserPresenceState != null)
                user.State = settings.Presence.UserPresenceState;
        }

        internal override void Terminated() { ContactGroupServices.Terminated(); }
    }
}
