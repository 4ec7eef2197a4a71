/*
 * Runs a Windows service that hosts a WCF search endpoint over net.tcp, served by SearchService
 * under the ISearchService contract. OnStart reads the port from app settings, builds the host and
 * opens it. OnStop and OnShutdown close the shared serviceHost field and set it to null, so the
 * next start builds a fresh host. Each lifecycle step writes to the Application event log with its
 * own event id: 1 start, 2 stop, 3 shutdown, 4 failed start.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using DRANOTRA.Kernel.AD.Search.Service;
using DRANOTRA.Kernel.Common.AD.Contracts;

namespace DRANOTRA.Kernel.AD.Search.ADSearchService
{
    public class ADSearchService : ServiceBase
    {
        /// <summary>
        /// Shared by the start, stop and shutdown handlers, and null when no host is open.
        /// </summary>
        public ServiceHost serviceHost = null;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private EventLog evtLog;

        public ADSearchService()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            evtLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(evtLog)).BeginInit();
            // this.evtLog
            // 
            evtLog.Log = "Application";
            evtLog.Source = "LP ADSearchService";
            // ADSearchService
            // 
            ServiceName = "LP ADSearchService";
            CanShutdown = true;
            ((System.ComponentModel.ISupportInitialize)(evtLog)).EndInit();
        }

        #endregion

        protected override void OnStart(string[] args)
        {
            evtLog.WriteEntry("Starting Service", EventLogEntryType.Information, 1);
            // Closes any host left over from an earlier start before a new one replaces it.
            if (serviceHost != null) {
                serviceHost.Close();
            }

            // A failure to start is logged, the host aborted and the error rethrown, so the
            // service manager sees the start fail.
            try {
                var port = ConfigurationManager.AppSettings["Port"];
                serviceHost = new ServiceHost(typeof(SearchService));
                // Uses a NetTcpBinding with its default settings, and the address is bound to
                // localhost.
                serviceHost.AddServiceEndpoint(typeof(ISearchService), new NetTcpBinding(), "net.tcp://localhost:" + port + "/search");
                serviceHost.Open();
            } catch (Exception exception) {
                evtLog.WriteEntry(string.Format("Failed to start {0}", exception), EventLogEntryType.Error, 4);
                if (serviceHost != null) {
                    serviceHost.Abort();
                }
                throw;
            }
        }

        protected override void OnShutdown()
        {
            evtLog.WriteEntry("Stopping Service", EventLogEntryType.Information, 3);

            // Setting the field to null after closing lets a later OnStart create a new host.
            if (serviceHost != null) {
                serviceHost.Close();
                serviceHost = null;
            }

            base.OnShutdown();
        }

        protected override void OnStop()
        {
            evtLog.WriteEntry("Stopping Service", EventLogEntryType.Information, 2);

            if (serviceHost != null) {
                serviceHost.Close();
                serviceHost = null;
            }
        }
    }
}
