/*
 * Runs MPNService as a Windows service. OnStart reads the port from configuration, hosts
 * MPNService on one unsecured net.tcp endpoint and opens it. OnStop closes the host and clears the
 * field.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using DRANOTRA.Kernel.MPN.Utility;

namespace DRANOTRA.FrontEnd.MPN.Service
{
    /// <summary>
    /// Windows service hosting MPNService where the chat service calls it:
    /// net.tcp://FrontEndServer:FrontEndPort/mpn/Service.svc/ (no security).
    /// </summary>
    public class MPNHostService : ServiceBase
    {
        /// <summary>
        /// Entries use event id 1 for start, 2 for stop and 4 for a start failure.
        /// </summary>
        private EventLog evtLog = new EventLog("Application") { Source = "EVBERO MPNService" };
        public ServiceHost serviceHost = null;

        public MPNHostService()
        {
            this.ServiceName = "EVBERO MPNService";
        }

        protected override void OnStart(string[] args)
        {
            evtLog.WriteEntry("Starting Service", EventLogEntryType.Information, 1);
            try
            {
                string port = ConfigurationManager.AppSettings["FrontEndPort"];
                serviceHost = new ServiceHost(typeof(MPNService));
                serviceHost.AddServiceEndpoint(typeof(IMPNService), new NetTcpBinding(SecurityMode.None), String.Format("net.tcp://localhost:{0}/mpn/Service.svc/", port));
                serviceHost.Open();
            }
            catch (Exception exc)
            {
                evtLog.WriteEntry("Failed to start " + exc, EventLogEntryType.Error, 4);
                // The host is aborted and the error rethrown, so the service manager sees the
                // start fail.
                if (serviceHost != null)
                {
                    serviceHost.Abort();
                }
                throw;
            }
        }

        protected override void OnStop()
        {
            evtLog.WriteEntry("Stopping Service", EventLogEntryType.Information, 2);
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }
        }
    }
}
