/*
 * Holds a single process-wide collaboration platform and the user endpoints created on it. startUp
 * must run first: it sets the home server, builds the platform with a local certificate and starts
 * it asynchronously, and the completion callback marks the platform as running. GetEndpointWrapper
 * then creates endpoints against that platform and home server and records them.
 * RemoveTerminatedEndpoints prunes the terminated ones, and CleanUp terminates the rest and shuts
 * the platform down. One static lock guards singleton creation and the endpoint list, and it is
 * held for the whole of startUp and CleanUp.
 */
namespace DRANOTRA.Kernel.Chat.Impl
{
    using System;
    using log4net;
    using DRANOTRA.Kernel.Common.Chat.Contracts;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;
    using DRANOTRA.Kernel.Common.Log;
    using Microsoft.Rtc.Collaboration;
    using Microsoft.Rtc.Collaboration.Presence;
    using Microsoft.Rtc.Signaling;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.NetworkInformation;

    public class LIPlatform
    {
        #region Private Fields

        private const string ApplicationUseragent = "LP Server";
        private static readonly ILog log = LogManagerWrapper.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const string CAT = "PLATFORM";
        private CollaborationPlatform platform;
        private List<UserEndpoint> endpoints;
        private string currentServer;
        private string homeServer;
        private bool isRunning;
        private static LIPlatform instance = null;

        /// <summary>
        /// This lock is shared by Instance and by every method that touches the endpoints or
        /// startup, so a long CleanUp also blocks the Instance getter on other threads.
        /// </summary>
        private static object @lock = new Object();

        #endregion Private Fields

        #region Public Constructors

        private LIPlatform()
        {
            endpoints = new List<UserEndpoint>();
            currentServer = String.Empty;
        }

        #endregion Public Constructors

        #region Public Properties

        public static LIPlatform Instance
        {
            get
            {
                // The lock is taken on every access, not only the first, so at most one instance
                // is created even when several threads make the first call at once.
                lock (@lock)
                {
                    if (instance == null)
                        instance = new LIPlatform();
                }

                return instance;
            }
        }

        public bool IsRunning
        {
            get
            {
                return this.isRunning;
            }
            private set
            {
                this.isRunning = value;
            }
        }
        #endregion Public Properties

        #region Public Methods
        public void startUp(string friendlyName, string gruu, Int32 port, string homeserver)
        {
            lock (@lock)
            {
                log.InfoFormat("Creating platform {0}", gruu);
                // This call sits outside the try, so a failure to find the certificate propagates
                // to the caller instead of being logged.
                var certificate = CertificateHelper.GetLocalCertificateByFriendlyName(friendlyName);
                log.InfoFormat("Retrieved Certificate");
                homeServer = homeserver;
                log.InfoFormat("Home Server {0}", homeServer);
                // The format is chosen by numeric value and not by a named member.
                var mode = (InstantMessagingFormat)1;

                var instant = new InstantMessagingFlowTemplate(mode);
                instant.MessageConsumptionMode = InstantMessageConsumptionMode.Express;

                var properties = IPGlobalProperties.GetIPGlobalProperties();
                // This is the fully qualified name of the machine: for example, host "app01" in
                // domain "corp.local" gives "app01.corp.local". The same value is passed to the
                // platform settings below.
                currentServer = String.Format("{0}.{1}", properties.HostName, properties.DomainName);
                try
                {
                    var settings = new ServerPlatformSettings(ApplicationUseragent, String.Format("{0}.{1}", properties.HostName, properties.DomainName), port, gruu, certificate);
                    platform = new CollaborationPlatform(settings);
                    platform.InstantMessagingSettings = instant;
                    log.InfoFormat("Starting platform");
                    // Startup finishes asynchronously; EndPlatformStartUp sets IsRunning once it
                    // has succeeded.
                    platform.BeginStartup(EndPlatformStartUp, platform);
                }
                catch (Exception exc)
                {
                    // Exceptions from building or starting the platform are logged here and not
                    // rethrown, so IsRunning stays false.
                    log.Error("Failed.", exc);
                }
            }
        }

        private void EndPlatformStartUp(IAsyncResult result)
        {
            // The platform was passed as the async state in startUp, so it is recovered here
            // instead of being read from the field.
            var state = result.AsyncState as CollaborationPlatform;
            try
            {
                state.EndStartup(result);
                // This line is reached only when EndStartup succeeds. Nothing in this class sets
                // IsRunning back to false.
                IsRunning = true;
                log.Info("Platform created");
            }
            catch (ProvisioningFailureException exc)
            {
                log.Error("Failed to create platform", exc);
            }
            catch (OperationFailureException exc)
            {
                log.Error("Failed to create platform", exc);
            }
            catch (ConnectionFailureException exc)
            {
                log.Error("Failed to create platform", exc);
            }
            catch (RealTimeException exc)
            {
                // Exception types other than these four are not caught and escape the callback.
                log.Error("Failed to create platform", exc);
            }
        }

        public void CleanUp()
        {
            if (platform != null)
            {
                lock (@lock)
                {
                    // The query is evaluated lazily during the loop. Terminating an endpoint
                    // changes its state but not the list, so the enumeration is not disturbed.
                    var remaining = endpoints.Where(u => u.State != LocalEndpointState.Terminated);
                    foreach (var endpoint in remaining)
                    {
                        log.InfoFormat("Terminating {0} user endpoints", endpoints.Where(u => u != null && u.State != LocalEndpointState.Terminated).Count());
                        // The Begin/End pair is used synchronously, so each endpoint is fully
                        // terminated before the next one starts. Terminated entries stay in the
                        // list until RemoveTerminatedEndpoints runs.
                        endpoint.EndTerminate(endpoint.BeginTerminate(null, null));
                    }
                    log.Info("Platform terminating");
                    // The platform is shut down only after every endpoint found above has been
                    // terminated.
                    platform.EndShutdown(platform.BeginShutdown(null, null));
                    log.Info("Platform terminated");
                }
            }
        }

        public void RemoveTerminatedEndpoints()
        {
            lock (@lock)
            {
                int count = endpoints.RemoveAll(u => u.State == LocalEndpointState.Terminated);
                if (count > 0)
                {
                    // The lock is already held here. Monitor locks are reentrant, so this nested
                    // lock does not block.
                    lock (@lock)
                    {
                        log.InfoFormat("{0} - {1} endpoint(s) signed in. Removed {2} terminated endpoints", currentServer, endpoints.Count, count);
                    }
                }
            }
        }

        public ILiEndpoint GetEndpointWrapper(string uri, PresenceState state)
        {
            // The endpoint is created outside the lock, using the platform and home server set by
            // startUp. Only the addition to the shared list is serialized.
            var endpoint = LIEndpoint.Create(platform, GetUserEndpointSettings(uri), state);
            lock (@lock)
            {
                endpoints.Add(endpoint.Endpoint);
                log.InfoFormat("{0} - {1} endpoint(s) signed in on platform", currentServer, endpoints.Count);
            }
            return endpoint;
        }

        #endregion Public Methods

        #region Private Methods

        private UserEndpointSettings GetUserEndpointSettings(string uri)
        {
            var settings = new UserEndpointSettings(uri, homeServer);
            settings.AutomaticPresencePublicationEnabled = true;
            settings.EndpointUserAgent = "LP";
            // Audio, video and application sharing are marked Required, while instant messaging is
            // only Available.
            settings.Presence.PreferredServiceCapabilities.AudioSupport = CapabilitySupport.Required;
            settings.Presence.PreferredServiceCapabilities.VideoSupport = CapabilitySupport.Required;
            settings.Presence.PreferredServiceCapabilities.ApplicationSharingSupport = CapabilitySupport.Required;
            settings.Presence.PreferredServiceCapabilities.InstantMessagingSupport = CapabilitySupport.Available;

            // The list is cleared first so that only these four categories are subscribed for
            // remote presence.
            settings.Presence.RemotePresenceSubscriptionCategories.Clear();
            settings.Presence.RemotePresenceSubscriptionCategories.AddRange(new List<string>(){
                PresenceCategories.ContactCard,
                PresenceCategories.State,
                PresenceCategories.Services,
                PresenceCategories.Note
            });
            return settings;
        }

        #endregion Private Methods
    }
}
