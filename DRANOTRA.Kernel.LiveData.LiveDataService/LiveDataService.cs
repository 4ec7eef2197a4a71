/*
 * Runs as a Windows service that hosts three WCF services (authentication, picture and stats),
 * each on a net.tcp endpoint on localhost whose port comes from app settings. The constructor sets
 * up the event log and service name, and OnStart then opens the hosts one after another, logging
 * each to the Application log. OnStop and OnShutdown close every host still held and reset its
 * field to null. The three host fields are the only state shared by these methods.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using System.Diagnostics;
using System.ComponentModel;
using System.Configuration;

using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using DRANOTRA.Kernel.LiveData.Service;

namespace DRANOTRA.Kernel.LiveData.LiveDataService
{
	public class LiveDataService : ServiceBase
	{
		/// <summary>
		/// Writes to the Application log under the service's own name; it stays null until
		/// InitializeComponent runs in the constructor.
		/// </summary>
		private System.Diagnostics.EventLog evtLog;

		#region Private Components

		/// <summary>
		/// The container is disposed only on an explicit Dispose, not from a finalizer, before the
		/// base class releases its own resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The log source and the service name share one string, so a service installer and its
		/// event source must use the same name.
		/// </summary>
		private void InitializeComponent()
		{
			this.evtLog = new EventLog();
			((System.ComponentModel.ISupportInitialize)(this.evtLog)).BeginInit();
			this.evtLog.Log = "Application";
			this.evtLog.Source = "LP LiveDataService";
			this.ServiceName = "LP LiveDataService";
			this.CanShutdown = true;
			((System.ComponentModel.ISupportInitialize)(this.evtLog)).EndInit();
		}

		private System.ComponentModel.IContainer components = null;

		#endregion

		#region Private Service Components

		/// <summary>
		/// A null field means that host is not running; the stop paths reset these fields to null
		/// so that a later start creates fresh hosts.
		/// </summary>
		public ServiceHost serviceHost = null;
		public ServiceHost userPhotoHost = null;
		public ServiceHost statsHost = null;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		public LiveDataService()
		{
			InitializeComponent();
		}

		#endregion

		#region Service Overrides

		protected override void OnStart(string[] args)
		{
			evtLog.WriteEntry("Starting Service", System.Diagnostics.EventLogEntryType.Information, 1);

			// Closes hosts left from an earlier start so their ports are freed before new hosts
			// bind to the same addresses.
			if (serviceHost != null)
			{
				serviceHost.Close();
			}
			if (userPhotoHost != null)
			{
				userPhotoHost.Close();
			}
			if (statsHost != null)
			{
				statsHost.Close();
			}

			// The three hosts open in order; an exception from one leaves the later ones unopened,
			// so the failure is logged, every host aborted and the error rethrown: the service
			// manager sees the start fail and no earlier host keeps listening.
			try
			{
				string AuthPort = ConfigurationManager.AppSettings["AuthPort"];
				// Create a ServiceHost for the AuthenticationService type.
				serviceHost = new ServiceHost(typeof(AuthenticationService));
				serviceHost.AddServiceEndpoint(typeof(IAuthenticationService), new NetTcpBinding(),
					("net.tcp://localhost:" + AuthPort + "/livedataauth"));

				// Open the ServiceHost to create listeners and start listening for messages.
				serviceHost.Open();
				evtLog.WriteEntry("LiveData Authentication Service started", System.Diagnostics.EventLogEntryType.Information, 1);

				string PicturePort = ConfigurationManager.AppSettings["PicturePort"];
				userPhotoHost = new ServiceHost(typeof(PictureService));
				userPhotoHost.AddServiceEndpoint(typeof(IPictureService), new NetTcpBinding(),
					("net.tcp://localhost:" + PicturePort + "/livedatapicture"));

				// Open the ServiceHost to create listeners and start listening for messages.
				userPhotoHost.Open();
				evtLog.WriteEntry("LiveData Picture Service started", System.Diagnostics.EventLogEntryType.Information, 1);

				string StatsPort = ConfigurationManager.AppSettings["StatsPort"];
				statsHost = new ServiceHost(typeof(StatsService));
				statsHost.AddServiceEndpoint(typeof(IStatsService), new NetTcpBinding(),
					("net.tcp://localhost:" + StatsPort + "/stats"));

				// Open the ServiceHost to create listeners and start listening for messages.
				statsHost.Open();
				evtLog.WriteEntry("Live Data Stat Service started", System.Diagnostics.EventLogEntryType.Information, 1);
			}
			catch (Exception e)
			{
				evtLog.WriteEntry(String.Format("Failed to start {0}", e), System.Diagnostics.EventLogEntryType.Error, 4);
				foreach (var host in new[] { serviceHost, userPhotoHost, statsHost })
				{
					if (host != null)
					{
						host.Abort();
					}
				}
				// A bare throw keeps the original stack trace.
				throw;
			}
		}

		/// <summary>
		/// Called at system shutdown because CanShutdown is true; it performs the same teardown as
		/// OnStop but logs event id 3.
		/// </summary>
		protected override void OnShutdown()
		{
			evtLog.WriteEntry("Stopping Services", System.Diagnostics.EventLogEntryType.Information, 3);

			if (serviceHost != null)
			{
				serviceHost.Close();
				serviceHost = null;
			}

			if (userPhotoHost != null)
			{
				userPhotoHost.Close();
				userPhotoHost = null;
			}

			if (statsHost != null)
			{
				statsHost.Close();
				statsHost = null;
			}

			base.OnShutdown();
		}

		/// <summary>
		/// Closes the hosts in the order they were opened; event id 2 separates a normal stop from
		/// a shutdown.
		/// </summary>
		protected override void OnStop()
		{
			evtLog.WriteEntry("Stopping Services", System.Diagnostics.EventLogEntryType.Information, 2);

			if (serviceHost != null)
			{
				serviceHost.Close();
				serviceHost = null;
			}

			if (userPhotoHost != null)
			{
				userPhotoHost.Close();
				userPhotoHost = null;
			}

			if (statsHost != null)
			{
				statsHost.Close();
				statsHost = null;
			}
		}

		#endregion
	}
}
