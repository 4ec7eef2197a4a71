/*
 * Runs a Windows service that hosts the authentication WCF service on a net.tcp endpoint and logs
 * its lifecycle to the Application event log. OnStart builds and opens a ServiceHost kept in a
 * field, and OnStop and OnShutdown later close and clear it, so each stop followed by a start
 * creates a fresh host. Event ids 1 to 4 tell start, stop, shutdown and start-failure entries
 * apart.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using DRANOTRA.Kernel.Common.AD.Contracts;

namespace DRANOTRA.Kernel.AD.Authentication.ADAuthenticationService
{
    public class ADAuthService : ServiceBase
    {
        public ADAuthService()
        {
            InitializeComponent();
        }

        public ServiceHost serviceHost = null;

        protected override void OnStart(string[] args)
        {
            evtLog.WriteEntry("Starting Service", EventLogEntryType.Information, 1);

            // A host left from an earlier start is closed first, so it does not hold the port
            // while the new host opens.
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            try
            {
                string port = ConfigurationManager.AppSettings["Port"];

                serviceHost = new ServiceHost(typeof(Service.AuthenticationService));

                serviceHost.AddServiceEndpoint(typeof(IAuthenticationService), new NetTcpBinding(), String.Format("net.tcp://localhost:{0}/authentication", port));
                serviceHost.Open();
            }
            catch (Exception exc)
            {
                evtLog.WriteEntry("Failed to start " + exc, EventLogEntryType.Error, 4);
                // The host is aborted and the error rethrown, so the service manager sees the start fail.
                if (serviceHost != null)
                {
                    serviceHost.Abort();
                }
                throw;
            }
        }

        protected override void OnShutdown()
        {
            evtLog.WriteEntry("Stopping Service", EventLogEntryType.Information, 3);
            if (serviceHost != null)
            {
                serviceHost.Close();
                // Clearing the field stops a later stop or start from closing a host that is
                // already closed.
                serviceHost = null;
            }
            base.OnShutdown();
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

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Setting CanShutdown here is what makes the service manager call OnShutdown when the
        /// machine shuts down.
        /// </summary>
        private void InitializeComponent()
        {
            this.evtLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.evtLog)).BeginInit();
            this.evtLog.Log = "Application";
            this.evtLog.Source = "EVBERO ADAuthService";
            this.ServiceName = "EVBERO ADAuthService";
            this.CanShutdown = true;
            ((System.ComponentModel.ISupportInitialize)(this.evtLog)).EndInit();

        }

        private System.Diagnostics.EventLog evtLog;
        private IContainer components = null;

    }
}
