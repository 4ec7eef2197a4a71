/*
 * Lists selected Windows services on the configured machines, lets the user start or stop them,
 * and pings front-end hosts on a repeating timer. ReadFromConfig fills two host lists from
 * appSettings: the key "frontend", in any case, gives the hosts to ping, and every other key gives
 * machines whose services are listed when their display name starts with "LP". The constructor
 * builds one PingHelper per front end and subscribes to its replies. It then sends a first ping,
 * starts the timer and loads the service list. Ping replies and timer ticks can arrive off the UI
 * thread, so every control update goes through SynchronizeAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Configuration;
using System.Windows.Media;
using DRANOTRA.Monitor.ServiceMonitor.Services;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Timers;

namespace DRANOTRA.Monitor.ServiceMonitor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields

        /// <summary>
        /// Hosts from every appSettings key except "frontend", with duplicates skipped by a
        /// case-sensitive Contains.
        /// </summary>
        List<string> machineNames = new List<string>();
        /// <summary>
        /// Hosts from the "frontend" key only; each one gets a PingHelper in the constructor.
        /// </summary>
        List<string> frontends = new List<string>();
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so its handler must
        /// marshal any control access.
        /// </summary>
        System.Timers.Timer timer = null;
        /// <summary>
        /// One helper per front end, in the order of frontends; the same list is the item source of
        /// lvFrontLog.
        /// </summary>
        List<PingHelper> helpers = new List<PingHelper>();
        /// <summary>
        /// The accepted log levels, in upper case; the same five names are checked by the LogLevel
        /// setters of PingHelper and ServiceControllerInfo.
        /// </summary>
        List<string> logs = new List<string>() { "DEBUG", "INFO", "WARN", "ERROR", "FATAL" };
        #endregion

        #region Constructor

        public MainWindow()
        {
            InitializeComponent();

            // Must run before the helpers are built, because the next line reads frontends, which
            // is empty until this call.
            ReadFromConfig();

            frontends.ForEach(fe => helpers.Add(new PingHelper(fe)));
            foreach (var helper in helpers)
            {
                // The handler is attached before SendPing so that the first reply is not raised
                // with no subscriber.
                helper.PingComplete += new EventHandler<PingRoundTripEventArgs>(OnPingComplete);
                helper.SendPing();
            }

            lvFrontLog.ItemsSource = helpers;

            // The first interval is 20 * 1000 = 20,000 ms; later ticks may replace it with the
            // value typed in txtPing.
            timer = new System.Timers.Timer(20 * 1000);
            timer.Elapsed += new ElapsedEventHandler(OnPingTimerElapsed);
            timer.Start();

            RefreshServiceStatus();
        }

        /// <summary>
        /// Each reply replaces lvFront's source with a one-item list, so lvFront shows only the
        /// last reply from whichever host answered last.
        /// </summary>
        private void OnPingComplete(object sender, PingRoundTripEventArgs e)
        {
            this.SynchronizeAction(args =>
            {
               lvFront.ItemsSource = new List<PingObject>()
               {
                   new PingObject()
                   {
                       HostName = e.HostName,
                       PingSent = e.PingSent,
                       LastReply = e.LastReply,
                       Result = e.Result
                   }
               };
            });
        }

        private void OnPingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped while pinging and reading the text box. Dispatcher.Invoke
            // blocks this thread until the UI thread runs the action, so ticks cannot pile up.
            timer.Stop();
            helpers.ForEach(ph => ph.SendPing());

            this.SynchronizeAction(args =>
            {
                if (!string.IsNullOrEmpty(txtPing.Text))
                {
                    double seconds;
                    // Example: "30" gives an interval of 30,000 ms. Input such as "0", "-5" or
                    // "abc" fails this test and keeps the current interval.
                    if (double.TryParse(txtPing.Text, out seconds) && seconds > 0)
                    {
                        if (timer.Interval != (seconds * 1000))
                            timer.Interval = seconds * 1000;
                    }
                }
            });
            // Restarting after the action means the next tick counts from here, using the interval
            // that may just have been changed.
            timer.Start();
        }
        #endregion

        #region Private Methods
        #region Helper Methods

        /// <summary>
        /// Host lists are comma separated; for example "web1,web2,,web3" gives web1, web2 and web3,
        /// because RemoveEmptyEntries drops the empty entry. Entries are not trimmed.
        /// </summary>
        private void ReadFromConfig()
        {
            string[] configKeys = ConfigurationManager.AppSettings.AllKeys;

            foreach (var key in configKeys)
            {
                if (!key.Equals("frontend", StringComparison.InvariantCultureIgnoreCase))
                {
                    var hostNames = ConfigurationManager.AppSettings[key].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var hostName in hostNames)
                    {
                        if (!machineNames.Contains(hostName))
                            machineNames.Add(hostName);
                    }
                }
                else if (key.Equals("frontend", StringComparison.InvariantCultureIgnoreCase))
                {
                    var hostNames = ConfigurationManager.AppSettings[key].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var hostName in hostNames)
                    {
                        if (!frontends.Contains(hostName))
                            frontends.Add(hostName);
                    }
                }
            }
        }

        /// <summary>
        /// Each call builds new ServiceControllerInfo objects, so cached log values and the current
        /// selection are replaced.
        /// </summary>
        private void RefreshServiceStatus()
        {
            List<ServiceControllerInfo> svcControllerInfo = new List<ServiceControllerInfo>();
            

            foreach (var machine in machineNames)
            {
                try
                {
                    // GetServices returns an array once; the filter keeps names starting with
                    // "LP", in any case.
                    var query = ServiceController.GetServices(machine).Where(svc => svc.DisplayName.StartsWith("LP", StringComparison.InvariantCultureIgnoreCase));
                    if (query.Count() > 0)
                    {
                        svcControllerInfo.AddRange(query.Select(svc => new ServiceControllerInfo(svc)));
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // An unreachable machine is reported and skipped; the others are still listed.
                    MessageBox.Show("Could not read the services on " + machine + ": " + ex.Message);
                }
            }
            // Distinct compares by reference, since ServiceControllerInfo overrides no equality.
            // Both controls get lazy sequences over the same instances.
            lvServices.ItemsSource = svcControllerInfo.Distinct();
            itmStatus.ItemsSource = svcControllerInfo.Distinct();
        }
        #endregion
        #endregion

        #region Event Handlers

        /// <summary>
        /// The action is chosen by the clicked button's caption, "start" or "stop", in any case.
        /// Another caption does nothing but still refreshes the list.
        /// </summary>
        private void OnServiceCommand(object sender, RoutedEventArgs e)
        {
            // With no selection, nothing happens and no refresh is done.
            ServiceControllerInfo sci = lvServices.SelectedItem as ServiceControllerInfo;

            if (sci != null)
            {
                try
                {
                    if ((sender as Button).Content.ToString().Equals("start", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sci.Controller.Start();
                        // Blocks the UI thread for at most 30 seconds until the service reaches
                        // the target state.
                        sci.Controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                    else if ((sender as Button).Content.ToString().Equals("stop", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sci.Controller.Stop();
                        sci.Controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    MessageBox.Show("The service " + sci.DisplayName + " did not reach the requested status within 30 seconds");
                }
                catch (InvalidOperationException ex)
                {
                    // Start or Stop refused by the service control manager.
                    MessageBox.Show(ex.Message);
                }

                // Runs after success, after a timeout and after a refusal, so the list shows the
                // service's current status in every case.
                RefreshServiceStatus();
            }
        }

        private void btnRefresh_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            RefreshServiceStatus();
            // Pings are sent again as well; the replies arrive later through OnPingComplete.
            helpers.ForEach(ph => ph.SendPing());
        }

        /// <summary>
        /// The text is forced to upper case and the fixed level list is offered as suggestions;
        /// PopulateComplete tells the box its items are ready.
        /// </summary>
        private void txtLog_Populating(object sender, PopulatingEventArgs e)
        {
            var txtBox = (sender as AutoCompleteBox);
            txtBox.Text = txtBox.Text.ToUpper();
            txtBox.ItemsSource = logs;

            txtBox.PopulateComplete();
        }

        private void txtLog_LostFocus(object sender, RoutedEventArgs e)
        {
            var txtBox = (sender as AutoCompleteBox);
            // The binding copies the text on the same lost focus; the LogLevel setter refuses an
            // invalid level, so nothing is written and this check reports it.
            txtBox.Text = txtBox.Text.ToUpper();
            // Example: "warn" becomes "WARN" and passes with a white background; "TRACE" fails and
            // the box turns red.
            if (!logs.Contains(txtBox.Text))
            {
                MessageBox.Show("You must enter a correct Log Level, see tooltip for more information");
                txtBox.Background = Brushes.Red;
            }
            else
                txtBox.Background = Brushes.White;
        }

        #endregion
    }
}
