using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using DRANOTRA.Kernel.Calendar.Service;
using DRANOTRA.Kernel.Common.Calendar.Contracts;

namespace DRANOTRA.Kernel.Calendar.CalService
{
	/// <summary>
	/// Windows service hosting the calendar WCF service.
	/// </summary>
	public class CalendarService : System.ServiceProcess.ServiceBase
	{
        /// <summary>
        /// Event Log Instance
        /// </summary>
		private EventLog evtLog;
        /// <summary>
        /// WCF Service Host
        /// </summary>
        public ServiceHost serviceHost = null;

        /// <summary>
        ///Standard Contructor
        /// </summary>
        public CalendarService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		
		}

		/// <summary>
		/// Fired when the service is started by the windows service manager. If the service fails to start then 
		/// it will be automatically shut down, hence the need for an event log.
		/// </summary>
		/// <param name="args"></param>
		protected override void OnStart(string[] args)
		{
			// Event ids used: 1 start, 2 stop, 3 shutdown, 4 start failure.
			evtLog.WriteEntry("Starting Service", EventLogEntryType.Information, 1);

            // Guards against a host left over from an earlier start in the same process.
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            try
            {
                // Create a ServiceHost for the calendar service type.
                //Get the port from the config file
                var serverPort = ConfigurationManager.AppSettings["Port"];

                serviceHost = new ServiceHost(typeof(Service.CalendarService));
                // If Port is missing from appSettings the address has no port and creating or
                // opening the endpoint fails into the catch below.
                serviceHost.AddServiceEndpoint(typeof(ICalendarService), new NetTcpBinding(), "net.tcp://localhost:" + serverPort + "/calendar");

                // Open the ServiceHostBase to create listeners and start listening for messages.
                serviceHost.Open();
            }
            catch (Exception ex)
            {
                // The error is logged, the host aborted and the error rethrown, so the service
                // manager sees the start fail instead of a running service with nothing listening.
                evtLog.WriteEntry(String.Format("Failed to start {0}",ex), EventLogEntryType.Error,4);
                if (serviceHost != null)
                {
                    serviceHost.Abort();
                }
                throw;
            }
		}


		/// <summary>
		/// Called when the server machine is shutting down.
		/// </summary>
		protected override void OnShutdown()
		{
			evtLog.WriteEntry("Stopping Service", EventLogEntryType.Information, 3);
			if (serviceHost != null)
			{
				// Close the ServiceHostBase to shutdown the service.
				serviceHost.Close();
				// Cleared so a later stop or start does not close an already closed host.
				serviceHost = null;
			}

			base.OnShutdown();
		}

		/// <summary>
		/// Called when the service is stopped from the service manager
		/// </summary>
		protected override void OnStop()
		{
			// OnStop and OnShutdown share the same teardown; keep them in step when changing
			// either.
			evtLog.WriteEntry("Stopping Service", EventLogEntryType.Information, 2);
			if (serviceHost != null)
			{
				// Close the ServiceHostBase to shutdown the service.
				serviceHost.Close();
				serviceHost = null;
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private System.ComponentModel.IContainer components = null;

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.evtLog = new System.Diagnostics.EventLog();
			((System.ComponentModel.ISupportInitialize)(this.evtLog)).BeginInit();
			// 
			// evtLog
			// 
			this.evtLog.Log = "Application";
			this.evtLog.Source = "EVBERO CalendarService";
			// 
			// LP_CalendarService
			// 
			this.ServiceName = "EVBERO CalendarService";
			this.CanShutdown = true;
			((System.ComponentModel.ISupportInitialize)(this.evtLog)).EndInit();

		}
		#endregion
	}
}
