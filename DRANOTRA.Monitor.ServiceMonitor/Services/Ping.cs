/*
 * Pings one front-end host asynchronously and reads or writes the log4net settings of that host's
 * service. SendPing stamps the send time; the completion handler records the reply time and
 * whether the ping succeeded. It then raises PingComplete with a PingRoundTripEventArgs copy of
 * those values. The log properties build a UNC path to a fixed folder on the host's c$ share. They
 * then read Log4Net.config there and cache what they find. The file is read on first use and
 * written by the LogLevel setter.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows;

namespace DRANOTRA.Monitor.ServiceMonitor.Services
{
    /// <summary>
    /// The values are copied when the event is raised, so a later ping does not change what a
    /// handler received.
    /// </summary>
    public class PingRoundTripEventArgs : EventArgs
    {
        #region Properties

        public string HostName { get; set; }

        public DateTime PingSent { get; set; }

        public DateTime LastReply {get; set;}

        public string Result {get; set;}

        #endregion

        #region constructor

        public PingRoundTripEventArgs(string HostName, DateTime PingSent, DateTime LastReply, string Result)
        {
            this.HostName = HostName;
            this.PingSent = PingSent;
            this.LastReply = LastReply;
            this.Result = Result;
        }

        #endregion
    }

    public class PingHelper
    {
        #region Fields

        /// <summary>
        /// Null until first needed; GetPath returns an empty string on failure, and PathToService
        /// then retries on each read.
        /// </summary>
        string pathToService = null;
        /// <summary>
        /// Null means "not read yet"; once read, the level is never reread from the file.
        /// </summary>
        string logLevel = null;
        string logFile = null;
        static readonly string[] logLevels = { "DEBUG", "INFO", "WARN", "ERROR", "FATAL" };

        #region readonly
        string hostName = string.Empty;
        /// <summary>
        /// False until the first successful reply, so Result reads "Failure" before any reply
        /// arrives.
        /// </summary>
        bool isPingable = false;
        /// <summary>
        /// Set only when a ping raises an error and never cleared, so it can hold an earlier error
        /// after later successes.
        /// </summary>
        string errorMsg = string.Empty;
        #endregion

        #region events
        public event EventHandler<PingRoundTripEventArgs> PingComplete;
        #endregion

        #endregion

        #region properties

        public string HostName { get { return hostName; } }

        public string Result { get { return (isPingable) ? "Success" : "Failure"; } }

        public string ErrorMessage { get { return errorMsg; } }

        public DateTime PingSent { get; private set; }

        public DateTime LastReply { get; private set; }

        public string PathToService
        {
            get
            {
                if (string.IsNullOrEmpty(pathToService))
                    pathToService = GetPath();
                return pathToService;
            }
        }

        public string LogLevel
        {
            get
            {
                if (logLevel == null)
                {
                    // The path is loaded first because GetLogLevel reads the field directly, not
                    // the PathToService property.
                    if(pathToService == null)
                        pathToService = GetPath();
                    // If loading throws, logLevel stays null and the next read tries again.
                    logLevel = GetLogLevel();
                }
                return logLevel;
            }
            // Writes to the remote config file at once; an unknown level, or any load or save
            // failure, is thrown back to the binding.
            set
            {
                // Example: "warn" passes because it is compared in upper case; the cache keeps
                // "warn" and the file receives "WARN".
                if (value == null || !logLevels.Contains(value.ToUpper()))
                    throw new ArgumentException("Unknown log level: " + value);
                logLevel = value;
                SetLogLevelInConfigFile(logLevel);
            }
        }

        public string LogFile
        {
            get
            {
                if (logFile == null)
                {
                    if (pathToService == null)
                        pathToService = GetPath();
                    logFile = GetLogFile();
                }
                return logFile;
            }
        }
        #endregion

        /// <summary>
        /// No ping is sent here; the first one starts when SendPing is called.
        /// </summary>
        public PingHelper(string host)
        {
            hostName = host;
        }

        protected virtual void OnPingComplete(PingRoundTripEventArgs e)
        {
            if (PingComplete != null)
                PingComplete(this, e);
        }

        /// <summary>
        /// A new Ping is made for each call, so calls from the constructor, the timer and the
        /// refresh button never share a pending request.
        /// </summary>
        public void SendPing()
        {
            System.Net.NetworkInformation.Ping pinger = new System.Net.NetworkInformation.Ping();
            pinger.PingCompleted += new PingCompletedEventHandler(sender_PingCompleted);
            // 32 ASCII bytes of payload.
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            // A reply must arrive within 5000 ms, or the ping completes with a timed-out status.
            int timeout = 5000;
            // TTL 64, with the don't-fragment flag set.
            PingOptions options = new PingOptions(64, true);
            // Stamped before SendAsync, so the reply handler can read this value as the send time.
            PingSent = DateTime.Now;
            pinger.SendAsync(hostName, timeout, buffer, options, null);
        }

        private void sender_PingCompleted(object sender, PingCompletedEventArgs e)
        {
            // Each Ping serves one call, so it is released once its reply is in.
            ((System.Net.NetworkInformation.Ping)sender).Dispose();
            LastReply = DateTime.Now;
            if (e.Error != null)
            {
                errorMsg = e.Error.Message;
            }
            // A null reply, which happens when Error is set, or any status other than Success,
            // such as TimedOut, makes Result "Failure".
            isPingable = (e.Reply != null && e.Reply.Status == IPStatus.Success);
            OnPingComplete(new PingRoundTripEventArgs(hostName, PingSent, LastReply, Result));
        }

        /// <summary>
        /// Example: host "web1" in domain "corp.local" gives
        /// \\web1.corp.local\c$\inetpub\wwwroot\LI.FrontEnd.Service\. Any exception leaves the path
        /// empty.
        /// </summary>
        private string GetPath()
        {
            string path = string.Empty;

            try
            {
                path = @"\\" + GetFQDN() + @"\c$\inetpub\wwwroot\LI.FrontEnd.Service\";
            }
            catch (Exception)
            {
            }
            return path;
        }

        private string GetFQDN()
        {
            string domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string FQDN = "";
            // A substring test: a host name that already contains this computer's domain is used
            // as it is.
            if (!hostName.Contains(domainName))
                FQDN = hostName + "." + domainName;
            else
                FQDN = hostName;
            return FQDN;
        }

        /// <summary>
        /// A DOCTYPE is refused with an XmlException, and no external resources are resolved. The
        /// file is closed before the method returns.
        /// </summary>
        private static XDocument LoadConfig(string fileName)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(fileName, settings))
                return XDocument.Load(reader);
        }

        private string GetLogLevel()
        {
            // Because the path ends in a backslash, GetDirectoryName returns the service folder
            // itself, and the config file is looked for in that folder.
            string wcfPath = Path.GetDirectoryName(pathToService);
            XElement xroot = LoadConfig(wcfPath + "\\Log4Net.config").Root;
            // The lookup starts from the document root, so log4net must be a child of the root. A
            // missing element on this chain throws NullReferenceException.
            return xroot.Element("log4net").Element("root").Element("level").Attribute("value").Value;
        }

        private void SetLogLevelInConfigFile(string logLevel)
        {
            string wcfPath = Path.GetDirectoryName(pathToService);
            XElement xroot = LoadConfig(wcfPath + "\\Log4Net.config").Root;
            // The value is written in upper case, and the whole document is saved back over the
            // same file.
            xroot.Element("log4net").Element("root").Element("level").Attribute("value").Value = logLevel.ToUpper();
            xroot.Save(wcfPath + "\\Log4Net.config");
        }

        private string GetLogFile()
        {
            string wcfPath = Path.GetDirectoryName(pathToService);
            XElement xroot = LoadConfig(wcfPath + "\\Log4Net.config").Root;
            // Only the first appender's file element is read.
            return xroot.Element("log4net").Element("appender").Element("file").Attribute("value").Value;
        }
    }
}
