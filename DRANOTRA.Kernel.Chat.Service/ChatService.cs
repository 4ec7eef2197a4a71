/*
 * A WCF service that keeps one LoginSession per ticket ID and forwards client requests to that
 * session's endpoint wrapper. InitiateSessionAs looks up the user's SIP URI through an
 * authentication service, creates the endpoint and registers the session in loginSessions and
 * ticketToUri; most other calls validate the ticket under @lock and then act on the session's
 * endpoint. Three timers poll in the background: one signs out expired sessions and sends usage
 * statistics at most every 15 minutes, one pulls invites for tickets registered through
 * AddChannelUri and pushes toasts, and one flushes queued self-presence updates as raw push
 * notifications. Each push first asks a live-data authentication service for the ticket's channel
 * URI and then calls a push service on the configured front-end server. The static StartUp and
 * ShutDown start and clean up the shared LIPlatform, and StartUp defers that start by 10 seconds
 * on a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using log4net;
using DRANOTRA.Kernel.Chat.Impl;
using DRANOTRA.Kernel.Common.Chat.Contracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;
using DRANOTRA.Kernel.Common.Log;
using DRANOTRA.Kernel.MPN.Utility;
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using System.Configuration;


namespace DRANOTRA.Kernel.Chat.Service
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ChatService : IChatService
    {       
        private static readonly ILog log = LogManagerWrapper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One 10-second interval drives the expiration check; the statistics write inside the same
        /// handler runs only when 15 minutes have passed since writeTime.
        /// </summary>
        const int MILLISECONDS_BETWEEN_EXPIRATION_CHECKS = 10000; // 10 Seconds

        /// <summary>
        /// All three timers are started in the constructor, so polling begins as soon as the
        /// service instance is created.
        /// </summary>
        private System.Timers.Timer ticketExpirationTimer = new System.Timers.Timer(MILLISECONDS_BETWEEN_EXPIRATION_CHECKS);

        //Phone Push Notification
        private System.Timers.Timer checkForNotificationsTimer = new System.Timers.Timer(3000);
        //Check for Selfpresence, tags and IM Toast Notifications
        private System.Timers.Timer checkForIMUpdatesTimer = new System.Timers.Timer(15 * 1000);

        //Message Stats
        int msgSent = 0;
        /// <summary>
        /// msgSent, msgRec and callviaWorks accumulate between statistics writes; WriteMessageStats
        /// sends them and resets them to zero.
        /// </summary>
        int msgRec = 0;
        int callviaWorks = 0;

        const string SESSION_NOT_YET_INITIATED_ERROR = "Session has not been initiated. Call InitiateSession.";
        /// <summary>
        /// Keyed by ticket ID: InitiateSessionAs adds entries, SignOut removes them, and every
        /// request finds its session here through Validate.
        /// </summary>
        protected readonly Dictionary<string, LoginSession> loginSessions = new Dictionary<string, LoginSession>();
        /// <summary>
        /// Tickets that opted into invite polling through AddChannelUri; the 3-second timer walks
        /// only these tickets, and SignOut removes them.
        /// </summary>
        protected readonly List<string> activeTicketIds = new List<string>();

        /// <summary>
        /// Starts at construction, so the first statistics write happens on the first expiration
        /// tick more than 15 minutes after the instance was created.
        /// </summary>
        DateTime writeTime = DateTime.Now;
        /// <summary>
        /// Maps a ticket ID to the user's SIP URI; the presence event handlers search it by URI to
        /// find tickets, and InitiateSessionAs reads it back when a known ticket signs in again.
        /// </summary>
        protected readonly Dictionary<string, string> ticketToUri = new Dictionary<string, string>();

        /// <summary>
        /// Pending raw notifications keyed by ticket, with the notification type as the value; a
        /// ticket is added at most once, so several self-presence changes in one 15-second window
        /// produce a single push.
        /// </summary>
        private Dictionary<string, string> imupdates = new Dictionary<string, string>();
        /// <summary>
        /// One lock guards loginSessions, activeTicketIds, ticketToUri updates and imupdates; the
        /// timer handlers make their push and statistics calls while holding it, so requests that
        /// need the lock wait for those calls.
        /// </summary>
        private object @lock = new object();

        public ChatService()
        {
            // Every instance subscribes and starts its own three timers; nothing here stops them.
            SetUpExpirationTimer();
            //Polling For phone session
            SetUpNotificationTimer();
            SetupcheckForIMUpdatesTimer();
        }

        private void SetupcheckForIMUpdatesTimer()
        {
            checkForIMUpdatesTimer.Elapsed += new System.Timers.ElapsedEventHandler(checkForIMUpdatesTimer_Elapsed);
            checkForIMUpdatesTimer.Start();
        }

        void checkForIMUpdatesTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping before the work and starting after it means a slow flush never overlaps the
            // next tick, and the 15 seconds count from the end of each flush.
            checkForIMUpdatesTimer.Stop();

            lock (@lock)
            {
                // ToList copies the entries before sending, and Clear then drops all of them,
                // including entries whose push failed, because SendRawNotification only logs its
                // failures.
                imupdates.ToList().ForEach(kvp => SendRawNotification(kvp.Key, kvp.Value));
                imupdates.Clear();
            }

            checkForIMUpdatesTimer.Start();
        }


        void SetUpNotificationTimer()
        {
            checkForNotificationsTimer.Elapsed += new System.Timers.ElapsedEventHandler(checkForNotificationsTimer_Elapsed);
            checkForNotificationsTimer.Start();
        }

        void checkForNotificationsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Counts tickets that had at least one notification, not individual notifications; two
            // tickets with three invites each log "2 push notifications sent".
            int Count = 0;
            // Same stop-work-restart pattern as the IM update timer, so a tick that is slow
            // because of remote calls delays the next poll instead of overlapping it.
            checkForNotificationsTimer.Stop();

            lock (@lock)
            {
                if (activeTicketIds.Count > 0)
                {
                    foreach (var ticket in activeTicketIds)
                    {
                        // GetSessionForTicket takes @lock again while it is already held here,
                        // which works because Monitor locks are reentrant on the same thread.
                        var session = GetSessionForTicket(ticket);
                        // if the session is null then we will skip it: Possible disconnects
                        if (session != null)
                        {
                            // A session that fails is logged and skipped, so the timer is still restarted below.
                            try
                            {
                                var notifications = session.EndpointWrapper.GetInvites();
                                if (notifications.Notifications.Count() > 0)
                                {
                                    Count++;
                                    foreach (var n in notifications.Notifications)
                                    {
                                        // IM session and conference invites become invite toasts;
                                        // any other notification is pushed as a presence-change
                                        // toast built from the sender and its presence text.
                                        if (n.Invite == InviteType.IMSessionInvite || n.Invite == InviteType.IMConferenceInvite)
                                            SendNotification(ticket, n);
                                        else
                                            SendTaggedInfo(ticket, n.Sender, n.PresenceStringState);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error("Failed to check notifications for " + ticket, ex);
                            }
                        }
                    }
                }
            }
            if (Count > 0) log.DebugFormat("{0} push notifications sent", Count);
            checkForNotificationsTimer.Start();
        }

        /// <summary>
        /// Two-step delivery: a new channel to the live-data authentication service resolves the
        /// ticket's push channel URI, then a new channel to the push service on the front-end
        /// server sends the toast; no factory or channel is reused between calls.
        /// </summary>
        void SendNotification(string ticket, Notification n)
        {
            IAuthenticationService proxy_LDA = null;
            string strURI = string.Empty;
            try
            {
                string LDA = "net.tcp://" + System.Configuration.ConfigurationManager.AppSettings["LiveDataAuthServer"] + ":" + System.Configuration.ConfigurationManager.AppSettings["LiveDataAuthPort"] + "/livedataauth";
                var factory_LDA = new ChannelFactory<IAuthenticationService>(new NetTcpBinding(), new EndpointAddress(new Uri(LDA), EndpointIdentity.CreateSpnIdentity(string.Empty)));
                proxy_LDA = factory_LDA.CreateChannel();
                if (proxy_LDA != null && (proxy_LDA as ICommunicationObject).State != CommunicationState.Faulted)
                    strURI = proxy_LDA.GetChannelUri(ticket);
            }
            catch (Exception ce)
            {
                log.Error("Failed to get ChannelUri", ce);
            }
            finally
            {
                // Only a proxy that is not faulted is closed, because Close on a faulted WCF
                // channel throws.
                if (proxy_LDA != null && (proxy_LDA as ICommunicationObject).State != CommunicationState.Faulted)
                    (proxy_LDA as ICommunicationObject).Close();
            }

            // An empty URI, from a failed lookup or an empty answer, means nothing is sent and
            // nothing beyond the earlier log entry records it.
            if (!string.IsNullOrEmpty(strURI))
            {
                string FrontEndServer = ConfigurationManager.AppSettings["FrontEndServer"];
                // Int32.Parse runs outside any try here, so a missing or non-numeric FrontEndPort
                // throws out of this method; in the invite poll the surrounding catch logs it as a
                // failure for that ticket.
                int FrontEndPort = Int32.Parse(ConfigurationManager.AppSettings["FrontEndPort"]);

                string MPNurl_Service = "net.tcp://" + FrontEndServer + ":" + FrontEndPort + "/mpn/Service.svc/";

                var factory = new ChannelFactory<IMPNService>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(new Uri(MPNurl_Service), EndpointIdentity.CreateSpnIdentity("")));
                IMPNService proxy = factory.CreateChannel();

                Toast toast = null;
                // The two toasts differ only in their title; anything that is not an
                // IMSessionInvite gets the conference title, and the invite poll only passes the
                // two invite types.
                if (n.Invite == InviteType.IMSessionInvite)
                {
                    toast = new Toast()
                    {
                        ChannelUri = strURI,
                        Title = "IM Invite from",
                        SubTitle = n.Sender,
                    };
                }
                else
                {
                    toast = new Toast()
                    {
                        ChannelUri = strURI,
                        Title = "IM Conference Invite from",
                        SubTitle = n.Sender,
                    };
                }

                try
                {
                    if ((proxy as ICommunicationObject).State != CommunicationState.Faulted || (proxy as ICommunicationObject).State != CommunicationState.Closed)
                        proxy.SendPush(toast);
                }
                catch (Exception ce)
                {
                    log.Error("Failed to send push notification", ce);
                }
                finally
                {
                    // Same closing rule as for the authentication proxy above, applied to the push
                    // channel.
                    if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                        (proxy as ICommunicationObject).Close();
                }
            }
        }

        /// <summary>
        /// Uses the same channel-URI lookup and push path as SendNotification; the toast reads as
        /// the display name plus " is now" with the presence text as subtitle, e.g. "Contact A is
        /// now" over "Away".
        /// </summary>
        void SendTaggedInfo(string ticket, string displayname, string presence)
        {
            IAuthenticationService proxy_LDA = null;
            string strURI = string.Empty;
            try
            {
                string LDA = "net.tcp://" + System.Configuration.ConfigurationManager.AppSettings["LiveDataAuthServer"] + ":" + System.Configuration.ConfigurationManager.AppSettings["LiveDataAuthPort"] + "/livedataauth";
                var factory_LDA = new ChannelFactory<IAuthenticationService>(new NetTcpBinding(), new EndpointAddress(new Uri(LDA), EndpointIdentity.CreateSpnIdentity(string.Empty)));
                proxy_LDA = factory_LDA.CreateChannel();
                if (proxy_LDA != null && (proxy_LDA as ICommunicationObject).State != CommunicationState.Faulted)
                    strURI = proxy_LDA.GetChannelUri(ticket);
            }
            catch (Exception ce)
            {
                log.Error("Failed to get ChannelUri", ce);
            }
            finally
            {
                if (proxy_LDA != null && (proxy_LDA as ICommunicationObject).State != CommunicationState.Faulted)
                    (proxy_LDA as ICommunicationObject).Close();
            }

            if (!string.IsNullOrEmpty(strURI))
            {
                string FrontEndServer = ConfigurationManager.AppSettings["FrontEndServer"];
                int FrontEndPort = Int32.Parse(ConfigurationManager.AppSettings["FrontEndPort"]);

                string MPNurl_Service = "net.tcp://" + FrontEndServer + ":" + FrontEndPort + "/mpn/Service.svc/";

                var factory = new ChannelFactory<IMPNService>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(new Uri(MPNurl_Service), EndpointIdentity.CreateSpnIdentity("")));
                IMPNService proxy = factory.CreateChannel();

                Toast toast = new Toast()
                {
                    ChannelUri = strURI,
                    Title = displayname + " is now",
                    SubTitle = presence,
                };

                try
                {
                    if ((proxy as ICommunicationObject).State != CommunicationState.Faulted || (proxy as ICommunicationObject).State != CommunicationState.Closed)
                        proxy.SendPush(toast);
                }
                catch (Exception ce)
                {
                    log.Error("Failed to send push notification", ce);
                }
                finally
                {
                    if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                        (proxy as ICommunicationObject).Close();
                }
            }
        }

        /// <summary>
        /// Uses the same lookup and push path, but sends only the type string as a raw payload,
        /// which is "imupdate" from the status event and "selfpresence" from the IM update queue,
        /// instead of a toast.
        /// </summary>
        void SendRawNotification(string ticket, string type)
        {
            IAuthenticationService proxy_LDA = null;
            string strURI = string.Empty;
            try
            {
                string LDA = "net.tcp://" + System.Configuration.ConfigurationManager.AppSettings["LiveDataAuthServer"] + ":" + System.Configuration.ConfigurationManager.AppSettings["LiveDataAuthPort"] + "/livedataauth";
                var factory_LDA = new ChannelFactory<IAuthenticationService>(new NetTcpBinding(), new EndpointAddress(new Uri(LDA), EndpointIdentity.CreateSpnIdentity(string.Empty)));
                proxy_LDA = factory_LDA.CreateChannel();
                if (proxy_LDA != null && (proxy_LDA as ICommunicationObject).State != CommunicationState.Faulted)
                    strURI = proxy_LDA.GetChannelUri(ticket);
            }
            catch (Exception ce)
            {
                strURI = string.Empty;
                log.Error("Failed to get ChannelUri", ce);
            }
            finally
            {
                if (proxy_LDA != null && (proxy_LDA as ICommunicationObject).State != CommunicationState.Faulted)
                    (proxy_LDA as ICommunicationObject).Close();
            }

            if (!string.IsNullOrEmpty(strURI))
            {
                string FrontEndServer = ConfigurationManager.AppSettings["FrontEndServer"];
                int FrontEndPort = Int32.Parse(ConfigurationManager.AppSettings["FrontEndPort"]);

                string MPNurl_Service = "net.tcp://" + FrontEndServer + ":" + FrontEndPort + "/mpn/Service.svc/";

                var factory = new ChannelFactory<IMPNService>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(new Uri(MPNurl_Service), EndpointIdentity.CreateSpnIdentity("")));
                IMPNService proxy = factory.CreateChannel();

                try
                {
                    if ((proxy as ICommunicationObject).State != CommunicationState.Faulted || (proxy as ICommunicationObject).State != CommunicationState.Closed)
                        proxy.SendRawNotification(strURI, type);
                }
                catch (Exception ce)
                {
                    log.Error("Failed to send push notification", ce);
                }
                finally
                {
                    if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                        (proxy as ICommunicationObject).Close();
                }
            }
        }


        /// <summary>
        /// Static because StartUp and ShutDown are static and are called by the hosting Windows
        /// service rather than through a service instance.
        /// </summary>
        private static System.Timers.Timer timer = null;

        /// <summary>
        /// Returns at once; the platform is initialized on a timer thread 10 seconds later, so an
        /// exception from Initialize is swallowed by System.Timers.Timer and never reaches
        /// StartUp's caller.
        /// </summary>
        public static void StartUp()
        {
            timer = new System.Timers.Timer(10000);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Start();
        }

        static void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stop and Dispose make the timer one-shot, so Initialize runs once per StartUp call.
            timer.Stop();
            timer.Dispose();
            Initialize();
        }

        static void Initialize()
        {
            string friendlyName = System.Configuration.ConfigurationManager.AppSettings["FriendlyName"];
            string grId = System.Configuration.ConfigurationManager.AppSettings["GRUU"];
            // A missing or non-numeric PORT makes int.Parse throw before startUp is reached, so
            // the platform is not started at all.
            int port = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PORT"]);
            string server = System.Configuration.ConfigurationManager.AppSettings["HomeServer"];

            LIPlatform.Instance.startUp(friendlyName, grId, port, server);
        }

        /// <summary>
        /// Called when the service is stopped
        /// </summary>
        public static void ShutDown()
        {
            // Only the shared platform is cleaned up; the per-instance timers keep running.
            LIPlatform.Instance.CleanUp();
        }

        // makes sure we clean up idle clients with expired tickets
        private void SetUpExpirationTimer()
        {
            ticketExpirationTimer.Elapsed += new System.Timers.ElapsedEventHandler(ticketExpirationTimer_Elapsed);
            ticketExpirationTimer.Start();
        }

        void ticketExpirationTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (@lock)
            {
                // The loop walks a copy so that SignOut can remove dictionary entries during it;
                // the start index uses the count taken before any removal, which equals the length
                // of the copy.
                var sessions = loginSessions.Values.ToList();

                for (var i = loginSessions.Count - 1; i >= 0; --i)
                {
                    var session = sessions[i];
                    // Each session decides expiry from its own timeout, which InitiateSessionAs
                    // sets from AuthTimeoutInMinutes.
                    if (session.IsExpired(DateTime.Now))
                    {
                        SignOut(session.TicketId);
                        log.DebugFormat("{0} sessions exists", loginSessions.Count);
                    }
                }
                // Called on every tick, whether or not any session expired.
                LIPlatform.Instance.RemoveTerminatedEndpoints();
            }

            //Write User Stats
            if (writeTime.AddMinutes(15) < DateTime.Now)
            {
                lock (@lock)
                {
                    WriteUserStats(loginSessions.Values.ToList());
                    WriteMessageStats();
                }

                // writeTime advances even when the statistics calls failed, so a failed write is
                // not retried for another 15 minutes.
                writeTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Sends the number of messages sent to Database
        /// </summary>
        private void WriteMessageStats()
        {
            IStatsService proxy_DB = null;
            try
            {
                string DBConnection = "net.tcp://" + System.Configuration.ConfigurationManager.AppSettings["LiveDataStatsServer"] + ":" + System.Configuration.ConfigurationManager.AppSettings["LiveDataStatsPort"] + "/stats";
                var factory_DB = new ChannelFactory<IStatsService>(new NetTcpBinding(), new EndpointAddress(new Uri(DBConnection), EndpointIdentity.CreateSpnIdentity(string.Empty)));

                proxy_DB = factory_DB.CreateChannel();
                if (proxy_DB != null && (proxy_DB as ICommunicationObject).State != CommunicationState.Faulted)
                    proxy_DB.UpdateMessagesStats(msgSent, msgRec, callviaWorks);

                // The reset runs when the call returns or is skipped for a faulted proxy, so a
                // skipped send discards the counts; a call that throws jumps to the catch and
                // keeps them for the next write.
                msgSent = 0;
                msgRec = 0;
                callviaWorks = 0;
            }
            catch (Exception ce)
            {
                log.Error("Failed to get ChannelUri", ce);
            }
            finally
            {
                if (proxy_DB != null && (proxy_DB as ICommunicationObject).State != CommunicationState.Faulted)
                    (proxy_DB as ICommunicationObject).Close();
            }
        }

        /// <summary>
        /// Sends the user count's from all device to Database.
        /// </summary>
        /// <param name="list"></param>
        private void WriteUserStats(List<LoginSession> list)
        {
            IStatsService proxy_DB = null;
            try
            {
                string DBConnection = "net.tcp://" + System.Configuration.ConfigurationManager.AppSettings["LiveDataStatsServer"] + ":" + System.Configuration.ConfigurationManager.AppSettings["LiveDataStatsPort"] + "/stats";
                var factory_DB = new ChannelFactory<IStatsService>(new NetTcpBinding(), new EndpointAddress(new Uri(DBConnection), EndpointIdentity.CreateSpnIdentity(string.Empty)));

                proxy_DB = factory_DB.CreateChannel();

                // Device types are matched case-insensitively against four names, e.g. "IPHONE"
                // counts as iPhone; sessions with any other type are left out, and a null
                // DeviceType throws into the catch below.
                int wp7 = list.Where(ls => ls.DeviceType.Equals("Phone7", StringComparison.InvariantCultureIgnoreCase)).Count();
                int iPhone = list.Where(ls => ls.DeviceType.Equals("iPhone", StringComparison.InvariantCultureIgnoreCase)).Count();
                int iPad = list.Where(ls => ls.DeviceType.Equals("Ipad", StringComparison.InvariantCultureIgnoreCase)).Count();
                int android = list.Where(ls => ls.DeviceType.Equals("Android", StringComparison.InvariantCultureIgnoreCase)).Count();

                if (proxy_DB != null && (proxy_DB as ICommunicationObject).State != CommunicationState.Faulted)
                    proxy_DB.UpdateUserStats(wp7, iPhone, iPad, android);
            }
            catch (Exception ce)
            {
                log.Error("Failed to get ChannelUri", ce);
            }
            finally
            {
                if (proxy_DB != null && (proxy_DB as ICommunicationObject).State != CommunicationState.Faulted)
                    (proxy_DB as ICommunicationObject).Close();
            }
        }

        ILiEndpoint CreateEndpointWrapper(string uri, PresenceStateAvailability availability)
        {
            return LIPlatform.Instance.GetEndpointWrapper(uri, availability.GetPresenceStateFromAvailability());
        }

        private LoginSession GetSessionForTicket(string ticketId)
        {
            // A null ticket returns before any lookup because Dictionary.ContainsKey throws on a
            // null key.
            if (ticketId == null) return null;
            lock (@lock)
            {
                if (loginSessions.ContainsKey(ticketId))
                    return loginSessions[ticketId];
            }
            return null;
        }

        // processes requests by executing them against the session's endpoint
        T ProcessRequest<T>(LyncRequest request) where T : LyncResponse, new()
        {
            // Uses two locks: the ticket is validated under the global @lock, then the request
            // runs under the endpoint's own SyncRoot, so requests for different users can run in
            // parallel while those for one endpoint run one at a time.
            LoginSession session;

            // The request ID is copied first so that the early-return and failure responses still
            // carry it.
            var response = new T { RequestId = request.RequestID };


            lock (@lock)
            {
                // Validates if the ticket in the request has a valid session in the login sessions
                response.Validate(request.TicketID, loginSessions, out session);

                // Only if valid, the request can be executed
                if (session == null || response.RequestOkay == RequestResult.OkayFail || response.RequestOkay == RequestResult.EXPIRED) return response;
            }

            // If Execute throws, the assignment never happens, so the catch fills in the pre-built
            // response that already holds the request ID; if Execute returns a different response
            // type, the as cast yields null.
            try
            {
                // sync up calls on the same endpoint
                lock (session.EndpointWrapper.SyncRoot)
                    response = request.Execute(session.EndpointWrapper) as T;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Failed to handle {0}", request.GetType()), ex);
                response.RequestOkay = RequestResult.OkayFail;
                response.FailReason = ex.ToString();
            }


            return response;
        }

        /// <summary>
        /// Sends an "imupdate" push to every ticket whose SIP URI matches the sender
        /// case-insensitively, so two tickets signed in with the same URI both get one; the Where
        /// query is deferred and runs at Count and foreach inside the lock.
        /// </summary>
        void OnStatusChangedEvent(object sender, StatusUpdatedEventArgs e)
        {
            IEnumerable<KeyValuePair<string, string>> list;

            list = ticketToUri.Where(u => u.Value.Equals(e.SenderUri, StringComparison.InvariantCultureIgnoreCase));
            if (list != null)
            {
                lock (@lock)
                {
                    if (list.Count() > 0)
                    {
                        foreach (KeyValuePair<string, string> kvp in list)
                        {
                            SendRawNotification(kvp.Key, "imupdate");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the user's own presence changes with a known availability are queued, and only for
        /// the first ticket that matches the URI; the 15-second timer sends them later rather than
        /// at once.
        /// </summary>
        void OnContactPresenceChanged(object sender, ContactPresenceChangedEventArgs e)
        {
            if (e.Availability == PresenceStateAvailability.Unknown) return;
            if (e.IsSelf)
            {
                IEnumerable<KeyValuePair<string, string>> list = ticketToUri.Where(u => u.Value.Equals(e.SipURI, StringComparison.InvariantCultureIgnoreCase));
                if (list != null)
                {
                    if (list.Count() > 0)
                    {
                        lock (@lock)
                        {
                            if (!imupdates.ContainsKey(list.First().Key))
                                imupdates.Add(list.First().Key, "selfpresence");
                        }
                    }
                }
            }
        }
        #region IChatService member
        public void SignOut(string ticketID)
        {
            lock (@lock)
            {
                if (loginSessions.ContainsKey(ticketID))
                {
                    var currentSession = loginSessions[ticketID];
                    currentSession.TerminateEndpoint();
                    loginSessions.Remove(ticketID);
                    if (activeTicketIds.Contains(ticketID)) activeTicketIds.Remove(ticketID);
                    if (ticketToUri.ContainsKey(ticketID))
                    {
                        ticketToUri.Remove(ticketID);
                    }
                    log.DebugFormat("{0} sessions exists", loginSessions.Count);
                }
            }
        }

        /// <summary>
        /// A new ticket resolves the SIP URI, creates and subscribes an endpoint and registers the
        /// session; a known ticket only refreshes its last-request time and publishes the requested
        /// presence again. Any failure produces a response with a new request ID, a null ticket,
        /// OkayFail and the exception text.
        /// </summary>
        public InitiateSessionResponse InitiateSessionAs(InitiateSessionAsRequest request)
        {
            InitiateSessionResponse response = null;

            int AuthPort = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["AuthenticationPort"]);
            string AuthServerName = ConfigurationManager.AppSettings["AuthenticationServerName"];
            string LogicalPath = @"authentication";

            string NetTcpPath = "net.tcp://" + AuthServerName + ":" + AuthPort + "/" + LogicalPath;

            ChannelFactory<DRANOTRA.Kernel.Common.AD.Contracts.IAuthenticationService> factory = new ChannelFactory<DRANOTRA.Kernel.Common.AD.Contracts.IAuthenticationService>(new NetTcpBinding(), new EndpointAddress(new Uri(NetTcpPath), EndpointIdentity.CreateSpnIdentity("")));

            DRANOTRA.Kernel.Common.AD.Contracts.IAuthenticationService proxy = factory.CreateChannel();

            try
            {
                // The setting is in minutes and is multiplied by 60, e.g. "30" becomes 1800.
                int timeout = Int32.Parse(ConfigurationManager.AppSettings["AuthTimeoutInMinutes"]) * 60;
                var session = LoginSession.Create(request.UserName, request.TicketIdInformation, request.DeviceType, timeout, DateTime.Now);
                lock (@lock)
                {
                    // The session is built first only to derive the ticket ID; for a known ticket
                    // it is discarded and the stored session is used.
                    if (!loginSessions.ContainsKey(session.Ticket.ID))
                    {
                        // The remote lookup runs while @lock is held, so other requests wait for
                        // the authentication service; the factory is closed as soon as the lookup
                        // returns.
                        var sipUri = proxy.GetUserSIPUri(session.UserName);
                        factory.Close();

                        // An empty SIP URI throws into the outer catch, so no endpoint is created
                        // and the caller gets OkayFail.
                        if (string.IsNullOrEmpty(sipUri)) throw new ArgumentException("User has no SIP URI");
                        session.EndpointWrapper = CreateEndpointWrapper(sipUri, request.Availability);
                        // Both handlers are attached once per new session, and both feed the push
                        // notifications sent by this class.
                        session.EndpointWrapper.ContactPresenceChangedEvent += OnContactPresenceChanged;
                        session.EndpointWrapper.StatusUpdatedEvent += OnStatusChangedEvent;

                        // The response gets a new GUID as its request ID, unrelated to anything in
                        // the request.
                        response = new InitiateSessionResponse(Guid.NewGuid().ToString(), session.Ticket);
                        if (!ticketToUri.ContainsKey(session.Ticket.ID))
                            ticketToUri.Add(session.Ticket.ID, sipUri);
                        response.SipURI = sipUri;
                        // The session is registered last, after the endpoint and the URI mapping
                        // exist, so a throw earlier in this block leaves no entry in
                        // loginSessions.
                        loginSessions.Add(session.Ticket.ID, session);
                        log.DebugFormat("{0} sessions exists", loginSessions.Count);
                    }
                    else
                    {
                        var currentSession = GetSessionForTicket(session.Ticket.ID);
                        currentSession.UpdateSessionWithLastRequestTime();
                        try
                        {
                            // A failure to republish does not throw out of this block: it returns
                            // OkayFail with a null ticket, and SipURI is still filled in from the
                            // map below.
                            currentSession.EndpointWrapper.PublishSelfPresence(new PublishPresenceRequest() { Info = PublishInfo.AllInfo, PresenceAvailability = request.Availability });
                            response = new InitiateSessionResponse(Guid.NewGuid().ToString(), currentSession.Ticket);
                        }
                        catch (Exception ce)
                        {
                            log.Error("Failed to set presence on already signed in user", ce);
                            response = new InitiateSessionResponse(Guid.NewGuid().ToString(), null);
                            response.FailReason = ce.ToString();
                            response.RequestOkay = RequestResult.OkayFail;
                        }

                        // A ticket missing from ticketToUri throws into the outer catch, which
                        // replaces whatever response was built here.
                        if (!ticketToUri.ContainsKey(currentSession.Ticket.ID)) throw new ArgumentNullException("Could not look up ticket ID in map");
                        response.SipURI = ticketToUri[currentSession.Ticket.ID];
                    }
                }
                // Only a response not already marked OkayFail is upgraded, so a failed republish
                // above keeps its failure.
                if (response.RequestOkay != RequestResult.OkayFail) response.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to login user", e);
                // Abort rather than Close is used on the failure path, because the factory may
                // already be closed or faulted.
                factory.Abort();
                response = new InitiateSessionResponse(Guid.NewGuid().ToString(), null);
                response.FailReason = e.ToString();
                response.RequestOkay = RequestResult.OkayFail;
            }
            finally
            {
                // The proxy is closed in finally on both success and failure paths, unless it is
                // faulted.
                if (proxy != null && (proxy as ICommunicationObject).State != CommunicationState.Faulted)
                    (proxy as ICommunicationObject).Close();
            }
            return response;

        }

        /// <summary>
        /// Like the other one-line members below, this delegates to ProcessRequest, so ticket
        /// validation, per-endpoint locking and error capture all come from there.
        /// </summary>
        public LyncResponse PublishPresence(PublishPresenceRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse PublishCustomPresence(PublishCustomPresenceRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        /// <summary>
        /// Repeats ProcessRequest's validate-then-lock sequence inline, calling one specific
        /// endpoint method and storing its result on a typed response field.
        /// </summary>
        public SelfPresenceResponse GetSelfPresence(string ticketId)
        {
            LoginSession session;

            var res = new SelfPresenceResponse();
            lock (@lock)
            {
                res.Validate(ticketId, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }

            try
            {
                lock (session.EndpointWrapper.SyncRoot)
                    res.Self = session.EndpointWrapper.GetSelfPresence();
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to Get Self Presence", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public LyncResponse AcknowledgeSubscriber(AcknowledgeSubscriberRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public GetGroupsResponse GetGroups(string ticketId)
        {
            LoginSession session;

            var res = new GetGroupsResponse();
            lock (@lock)
            {
                res.Validate(ticketId, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                lock (session.EndpointWrapper.SyncRoot)
                    res.Groups = session.EndpointWrapper.GetGroups();
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to Get Groups", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public ConversationUpdateResponse GetConversationUpdates(string ticketId)
        {
            // The elapsed time is logged only on success; the catch sets the stopwatch to null so
            // that failed calls log no duration.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();


            LoginSession session;
            var res = new ConversationUpdateResponse();
            lock (@lock)
            {
                res.Validate(ticketId, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                lock (session.EndpointWrapper.SyncRoot)
                    res.CurrentUpdates = session.EndpointWrapper.GetConversationUpdates();
                // A poll that returns 3 messages adds 3 to msgRec; a null CurrentUpdates throws
                // here and is reported as OkayFail.
                if (res.CurrentUpdates.Messages != null)
                    if (res.CurrentUpdates.Messages.Count() > 0) msgRec += res.CurrentUpdates.Messages.Count();
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                stopwatch.Stop();
                stopwatch = null;

                log.Error("Failed to get IM Updates", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }

            if (stopwatch != null)
            {
                stopwatch.Stop();
                log.DebugFormat("GetConversationUpdates for {0} took {1}", ticketId, stopwatch.Elapsed.ToString());
            }

            return res;
        }

        public CallForwardingSettingsResponse GetCallFowardingSettings(string ticketId)
        {
            LoginSession session;

            var res = new CallForwardingSettingsResponse();
            lock (@lock)
            {
                res.Validate(ticketId, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                lock (session.EndpointWrapper.SyncRoot)
                    res.CurrentCallForwardingSettings = session.EndpointWrapper.GetCallFowardingSettings();
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to get CallFowardingSettings", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public GetContactsInGroupResponse GetContactsInGroup(GetContactinGroupRequest request)
        {
            LoginSession session;

            // This response gets a new GUID as its request ID, while the other Get methods leave
            // it unset.
            var res = new GetContactsInGroupResponse { RequestId = Guid.NewGuid().ToString() };
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                lock (session.EndpointWrapper.SyncRoot)
                    res.ContactsFromGroup = session.EndpointWrapper.GetContactsInGroup(request.GroupId);
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to get Contacts in group", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public LyncResponse QueryPresence(QueryPresenceRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public QueryPresenceExplicitResponse QueryPresenceExplicit(QueryPresenceExplicitRequest request)
        {
            LoginSession session;

            var res = new QueryPresenceExplicitResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                lock (session.EndpointWrapper.SyncRoot)
                    res.SearchContactsResult = session.EndpointWrapper.QueryPresenceExplicit(request);
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to Query Presence explicit", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public LyncResponse SubscribeToPresence(SubscribeToPresenceRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse UnsubscribeFromPresence(UnsubscribeFromPresenceRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse AddContact(AddContactRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse UpdateContact(UpdateContactRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse DeleteContact(DeleteContactRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse TagContact(TaggingRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse UntagContact(TaggingRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse AddContactGroup(AddContactGroupRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse UpdateContactGroup(UpdateContactGroupRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse DeleteContactGroup(DeleteContactGroupRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public InitiateImSessionResponse InitiateImSession(InitiateImSessionRequest request)
        {
            return ProcessRequest<InitiateImSessionResponse>(request);
        }

        public LyncResponse SendMessage(SendMessageRequest request)
        {
            // msgSent is incremented before the ticket is validated, so rejected and failed sends
            // are counted as well.
            msgSent++;
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse TerminateSession(TerminateSessionRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse NotifyComposing(NotifyComposingRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse AcceptImSession(AcceptImSessionRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse AcceptIncomingConferenceImCall(AcceptImConferenceSessionRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse DeclineIMInvite(DeclineIMRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse InviteParticipants(InviteParticipantsRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse EjectParticipant(EjectParticipantRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse PromoteParticipant(PromoteParticipantRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse LockConference(LockConferenceRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse UnLockConference(UnLockConferenceRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse UpdateContainer(UpdateContainerRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        public LyncResponse SetContactToGroup(SetContactToGroupRequest request)
        {
            return ProcessRequest<LyncResponse>(request);
        }

        /// <summary>
        /// Only the ticket ID from the request is used, to add the ticket to the invite-polling
        /// list; a repeated call for the same ticket is ignored by the Contains check.
        /// </summary>
        public LyncResponse AddChannelUri(AddChannelUriRequest request)
        {
            LoginSession session;

            var res = new LyncResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                lock (@lock)
                {
                    if (!activeTicketIds.Contains(request.TicketID))
                        activeTicketIds.Add(request.TicketID);
                }
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to add ChannelURI", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        /// <summary>
        /// Like the other call-forwarding methods below, it calls the endpoint without taking its
        /// SyncRoot, unlike ProcessRequest and the Get methods.
        /// </summary>
        public LyncResponse CFDisable(CallForwardingSettingsRequest request)
        {
            LoginSession session;

            var res = new LyncResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                session.EndpointWrapper.CFDisable(request);
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to set call forwarding settings", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public LyncResponse CFForwardToVoiceMail(CallForwardingSettingsRequest request)
        {
            LoginSession session;

            var res = new LyncResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                session.EndpointWrapper.CFForwardToVoiceMail(request);
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to set call forwarding settings", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public LyncResponse CFForwardToNumberOrContact(CallForwardingSettingsRequest request)
        {
            LoginSession session;

            var res = new LyncResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                session.EndpointWrapper.CFForwardToNumberOrContact(request);
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to set call forwarding settings", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public LyncResponse CFForwardToDelegate(CallForwardingSettingsRequest request)
        {
            LoginSession session;

            var res = new LyncResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                session.EndpointWrapper.CFForwardToDelegate(request);
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to set call forwarding settings", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public LyncResponse CFSimRingNumber(CallForwardingSettingsRequest request)
        {
            LoginSession session;

            var res = new LyncResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                session.EndpointWrapper.CFSimRingNumber(request);
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to set call forwarding settings", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public LyncResponse CFSimRingDelegates(CallForwardingSettingsRequest request)
        {
            LoginSession session;

            var res = new LyncResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                session.EndpointWrapper.CFSimRingDelegates(request);
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to set call forwarding settings", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }

        public LyncResponse CFSimRingTeam(CallForwardingSettingsRequest request)
        {
            LoginSession session;

            var res = new LyncResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                session.EndpointWrapper.CFSimRingTeam(request);
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to set call forwarding settings", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }


        public LyncResponse EstablishClickToCall(EstablishClickToCallRequest request)
        {
            LoginSession session;

            var res = new LyncResponse();
            lock (@lock)
            {
                res.Validate(request.TicketID, loginSessions, out session);
                if (session == null || res.RequestOkay == RequestResult.OkayFail || res.RequestOkay == RequestResult.EXPIRED)
                    return res;
            }
            try
            {
                session.EndpointWrapper.EstablishClickToCall(request);
                // callviaWorks counts only calls that returned without throwing, unlike msgSent,
                // which counts every attempt.
                callviaWorks++;
                res.RequestOkay = RequestResult.OkaySuccess;
            }
            catch (Exception e)
            {
                log.Error("Failed to click to call", e);
                res.RequestOkay = RequestResult.OkayFail;
                res.FailReason = e.ToString();
            }
            return res;
        }
        #endregion
    }
}
