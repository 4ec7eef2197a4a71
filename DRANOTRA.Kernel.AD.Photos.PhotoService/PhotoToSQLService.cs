/*
 * Windows service that runs the Active Directory photo copy on a timer. The timer first fires 10
 * seconds after OnStart. The handler stops the timer, runs ADPhotoSearcher.CreatePhotos through
 * CreateOrUpdateImages, logs the elapsed time, and on the first run switches to the configured
 * interval before restarting the timer. Because the timer is stopped during a pass, passes never
 * overlap. Events go to the Application log with IDs 1 for start, 2 for stop, 3 for shutdown, 4
 * for a finished pass and 5 for errors.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.Timers;
using System.ServiceProcess;
using System.ComponentModel;

namespace DRANOTRA.Kernel.AD.Photos.PhotoService
{
    public class PhotoToSQLService : ServiceBase
    {
        private System.Diagnostics.EventLog evtLogLPPhoto;
        Timer timer = null;
        private bool firstRun = true;
        /// <summary>
        /// Written on the service control thread and read on the timer's thread-pool thread, hence
        /// volatile.
        /// </summary>
        private volatile bool stopped;
        private System.ComponentModel.IContainer components = null;

        public PhotoToSQLService()
        {
            InitializeComponent();
            this.timer = new System.Timers.Timer(10000); //run once on startup
            this.timer.Elapsed += new ElapsedEventHandler(this.OnTimerElapsed); 
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e) 
        {
            timer.Stop();
            Stopwatch watch = Stopwatch.StartNew();
            this.CreateOrUpdateImages();
            watch.Stop();
            
            // The parts are not zero-padded, so a pass of 1 minute 5 seconds is logged as 0:1:5.
            evtLogLPPhoto.WriteEntry(string.Format("Updated images in SQL. Operation took {0}:{1}:{2}",
                                                    watch.Elapsed.Hours,
                                                    watch.Elapsed.Minutes,
                                                    watch.Elapsed.Seconds),
                                     EventLogEntryType.Information,
                                     4);


            if (this.firstRun) 
            {
                // The config value is in minutes, so 15 becomes 15 * 60 * 1000 = 900000 ms. A
                // missing or non-numeric setting is logged and the interval stays as it is, so the
                // timer is still restarted.
                double minutes;
                if (Double.TryParse(ConfigurationManager.AppSettings["TimerIntervalInMinutes"], out minutes))
                    this.timer.Interval = minutes * 60 * 1000; //run every X mins
                else
                    evtLogLPPhoto.WriteEntry("TimerIntervalInMinutes is missing or not a number", EventLogEntryType.Error, 5);
                this.firstRun = false;
            }
            // A pass still running when the service stops does not restart the timer.
            if (!this.stopped)
                this.timer.Start();
        }

       
        /// <summary>
        /// Only the exception message is logged and the exception is swallowed, so a failed pass
        /// still lets the timer restart.
        /// </summary>
        private void CreateOrUpdateImages()
        {
            try
            {
                ADPhotoSearcher.CreatePhotos();
            }
            catch (Exception e)
            {
                evtLogLPPhoto.WriteEntry(string.Format("Error while updating photos in SQL. Error message: {0}", e.Message),
                                        EventLogEntryType.Error,
                                        5);
            }
        }

        protected override void OnStart(string[] args)
        {
            evtLogLPPhoto.WriteEntry("Starting Service", EventLogEntryType.Information, 1);
            stopped = false;
            timer.Start(); //get photos
        }

        protected override void OnShutdown()
        {
            stopped = true;
            timer.Stop();
            evtLogLPPhoto.WriteEntry("Stopping Service", EventLogEntryType.Information, 3);
            base.OnShutdown();
        }

        protected override void OnStop()
		{
			stopped = true;
			timer.Stop();
            evtLogLPPhoto.WriteEntry("Stopping Service", EventLogEntryType.Information, 2);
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
        /// CanShutdown is set to true so that OnShutdown is called when the system shuts down.
        /// </summary>
        private void InitializeComponent()
        {
            this.evtLogLPPhoto = new System.Diagnostics.EventLog();
            ((ISupportInitialize)(this.evtLogLPPhoto)).BeginInit();
            this.evtLogLPPhoto.EnableRaisingEvents = true;
            evtLogLPPhoto.Log = "Application";
            evtLogLPPhoto.Source = "LP PhotoToSQLService";
            ((System.ComponentModel.ISupportInitialize)(this.evtLogLPPhoto)).EndInit();
            this.ServiceName = "LP PhotoToSQLService";
            this.CanShutdown = true;
        }
    }
}
