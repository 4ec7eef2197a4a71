using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using DRANOTRA.Kernel.Chat.Service;
using DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts;

namespace DRANOTRA.Kernel.Chat.LPChatService
{
    public class ChatService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        private System.Diagnostics.EventLog evtLog;
        /// <summary>
        /// Null whenever no host is running, because both stop paths set it back to null after
        /// closing it.
        /// </summary>
        public ServiceHost serviceHost = null;

        /// <summary>
        /// InitializeComponent sets the event log source and service name, and sets CanShutdown so
        /// that OnShutdown is called when the system shuts down.
        /// </summary>
        public ChatService()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so in practice only the base dispose
            // runs here.
            if ((disposing && (components != null)))
            {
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
            this.evtLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.evtLog)).BeginInit();
            this.evtLog.Log = "Application";
            this.evtLog.Source = "EVBERO ChatService";
            // 
            // ChatService
            // 
            this.ServiceName = "EVBERO ChatService";
            this.CanShutdown = true;
            ((System.ComponentModel.ISupportInitialize)(this.evtLog)).EndInit();
        }

        #endregion

        protected override void OnStart(string[] args)
        {
            evtLog.WriteEntry("Starting Service", System.Diagnostics.EventLogEntryType.Information, 1);
            // Closes any host left over from an earlier start before a new one replaces it.
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            try
            {
                string portNumber = ConfigurationManager.AppSettings["ChatPort"];

                //// Create a ServiceHost for the chat service type and add a TCP endpoint on the configured port.
                serviceHost = new ServiceHost(typeof(DRANOTRA.Kernel.Chat.Service.ChatService));
                serviceHost.AddServiceEndpoint(typeof(DRANOTRA.Kernel.Common.Chat.Contracts.ServiceContracts.IChatService),
                                               new NetTcpBinding(), "net.tcp://localhost:" + portNumber + "/chat");

                // The endpoint is opened before StartUp runs, so if Open throws, StartUp is never
                // reached and the catch block aborts the host.
                serviceHost.Open();

                evtLog.WriteEntry("Starting Communication platform", System.Diagnostics.EventLogEntryType.Information, 5);
                DRANOTRA.Kernel.Chat.Service.ChatService.StartUp();
                evtLog.WriteEntry("Communication platform started successfully", System.Diagnostics.EventLogEntryType.Information, 6);

            }
            catch (Exception ex)
            {
                // A failure is logged (event id 4 marks start failures), the host aborted and the
                // error rethrown, so the service manager sees the start fail.
                evtLog.WriteEntry(String.Format("Failed to start {0}", ex), System.Diagnostics.EventLogEntryType.Error, 4);
                if (serviceHost != null)
                {
                    serviceHost.Abort();
                }
                throw;
            }
        }

        protected override void OnShutdown()
        {
            evtLog.WriteEntry("Stopping Service", System.Diagnostics.EventLogEntryType.Information, 3);

            //stop platform
            evtLog.WriteEntry("stopping Communication platform", System.Diagnostics.EventLogEntryType.Information, 7);
            // The platform is stopped before the host is closed, which reverses the order used at
            // start.
            DRANOTRA.Kernel.Chat.Service.ChatService.ShutDown();
            evtLog.WriteEntry("Communication platform stopped successfully", System.Diagnostics.EventLogEntryType.Information, 8);

            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }
            
            base.OnShutdown();
        }
        /// <summary>
        /// Follows the same sequence as OnShutdown, except that it does not call the base method.
        /// </summary>
        protected override void OnStop()
        {
            evtLog.WriteEntry("Stopping Service", System.Diagnostics.EventLogEntryType.Information, 2);

            //stop platform
            evtLog.WriteEntry("stopping Communication platform", System.Diagnostics.EventLogEntryType.Information, 6);
            DRANOTRA.Kernel.Chat.Service.ChatService.ShutDown();
            evtLog.WriteEntry("Communication platform stopped successfully", System.Diagnostics.EventLogEntryType.Information, 8);
            
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }
        }
        
    }
}
