/*
 * Wraps one ServiceController for data binding. It exposes the service's status, names and
 * machine, plus flags that say whether start or stop applies. GetPath finds the service executable
 * from the registry's ImagePath, locally or on a remote machine. It turns that into a UNC
 * admin-share path, and the log properties then read or write Log4Net.config in the executable's
 * folder. The path, level and file are loaded lazily on first read and cached for the object's
 * lifetime.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace DRANOTRA.Monitor.ServiceMonitor.Services
{
    public class ServiceControllerInfo
    {
        #region Fields

        /// <summary>
        /// Replacing the controller through the Controller setter does not reset the cached path,
        /// level or file.
        /// </summary>
        ServiceController controller;
        string pathToService = null;
        string logLevel = null;
        string logFile = null;
        /// <summary>
        /// Filled by GetLogLevel with the service path the level was read from.
        /// </summary>
        string statusInformation = null;
        static readonly string[] logLevels = { "DEBUG", "INFO", "WARN", "ERROR", "FATAL" };

        #endregion

        #region Constructors

        public ServiceControllerInfo(ServiceController svcController)
        {
            controller = svcController;
        }

        #endregion

        #region Properties

        public ServiceController Controller
        {
            get
            {
                return controller;
            }
            set
            {
                controller = value;
            }
        }

        public string ServiceStatus
        { 
            get
            {
                return controller.Status.ToString();
            }
        }

        public string DisplayName
        {
            get
            {
                return controller.DisplayName;
            }
        }

        public string ServiceName
        {
            get
            {
                return controller.ServiceName;
            }
        }

        public string MachineName
        {
            get
            {
                // The local marker "." is shown as "Local Machine"; any other name is shown
                // unchanged.
                return (controller.MachineName.Equals(".")) ? "Local Machine" : controller.MachineName;
            }
        }

        public string PathToService
        {
            get
            {
                // An empty string, which GetPath returns on failure, also triggers a new lookup.
                if (string.IsNullOrEmpty(pathToService))
                    pathToService = GetPath(this.ServiceName);
                return pathToService;
            }
        }

        public string LogLevel
        {
            get
            {
                if (logLevel == null)
                {
                    // Loaded first because GetLogLevel and GetLogFile read the field, not the
                    // property.
                    if (pathToService == null)
                        pathToService = GetPath(this.ServiceName);
                    logLevel = GetLogLevel();
                }
                return logLevel;
            }
            set
            {
                // Example: "Error" passes as "ERROR"; null or "TRACE" throws before anything is
                // written.
                if (value == null || !logLevels.Contains(value.ToUpper()))
                    throw new ArgumentException("Unknown log level: " + value);
                logLevel = value;
                SetLogLevelInConfigFile(logLevel);
            }
        }

        public string StatusInformation
        {
            get
            {
                return statusInformation;
            }
            set
            {
                statusInformation = value;
            }
        }

        /// <summary>
        /// The setter does no validation; any string is written to the appender's file attribute.
        /// </summary>
        public string LogFile
        {
            get
            {
                if (logFile == null)
                {
                    if (pathToService == null)
                        pathToService = GetPath(this.ServiceName);
                    logFile = GetLogFile();
                }
                return logFile;
            }
            set
            {
                logFile = value;
                // SetLogFileInConfigFile reads the field, so the assignment above must come first.
                SetLogFileInConfigFile();
            }
        }

        /// <summary>
        /// Only Stopped enables start and only Running enables stop, so pending states such as
        /// StartPending disable both buttons.
        /// </summary>
        public bool EnableStart { get { return (this.controller.Status == ServiceControllerStatus.Stopped) ? true : false; } }

        public bool EnableStop { get { return (this.controller.Status == ServiceControllerStatus.Running) ? true : false; } }
        #endregion

        #region Private Methods

        #region Helper Methods
        
        /// <summary>
        /// Example: ImagePath "C:\Svc\svc.exe" wrapped in quotes, on machine "app1", gives
        /// \\app1\C$\Svc\svc.exe. Callers then take its folder, \\app1\C$\Svc, for Log4Net.config.
        /// </summary>
        private string GetPath(string serviceName)
        {
            string path = string.Empty;
            RegistryKey baseKey = null;
            RegistryKey subDir = null;
            try
            {
                // "." (the controller's local marker) stands for this machine under its FQDN.
                string machine = controller.MachineName.Equals(".") ? GetFQDN() : controller.MachineName;
                // The registry is opened remotely unless the machine name equals the local FQDN,
                // ignoring case; a local machine given by a short name is therefore still opened
                // through the remote path.
                if(!machine.ToLower().Equals(GetFQDN().ToLower()))
                    subDir = (baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine))
                                                .OpenSubKey(@"System\CurrentControlSet\Services\" + serviceName);
                else
                    subDir = Registry.LocalMachine
                                                .OpenSubKey(@"System\CurrentControlSet\Services\" + serviceName);

                // A missing service key leaves subDir null. The resulting exception is swallowed,
                // and the path stays empty.
                path = ((string)subDir.GetValue("ImagePath"));
                if (!string.IsNullOrEmpty(path))
                {
                    // The invalid path characters include the double quote, so the quotes around
                    // an ImagePath are removed here.
                    char[] invalids = System.IO.Path.GetInvalidPathChars();
                    for (int i = 0; i < invalids.Count(); i++)
                        path = path.Replace(invalids[i].ToString(), "");
                    // Each "X:\" drive prefix becomes the admin share "X$\" under the machine
                    // name.
                    path = @"\\" + machine + @"\" + path.Replace(":\\", @"$\");
                    this.pathToService = path;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Registry.LocalMachine itself is shared and stays open.
                if (subDir != null)
                    subDir.Close();
                if (baseKey != null)
                    baseKey.Close();
            }
            return path;
        }

        private string GetFQDN()
        {
            string domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // Unlike the ping helper's GetFQDN, this one qualifies this computer's own name, not a
            // configured host.
            string hostName = Dns.GetHostName();
            string FQDN = "";
            if (!hostName.Contains(domainName))
                FQDN = hostName + "." + domainName;
            else
                FQDN = hostName;
            return FQDN;
        }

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
            // The path is copied into StatusInformation before the file is read, so it is set even
            // if loading fails.
            statusInformation = pathToService;
            string wcfPath = Path.GetDirectoryName(pathToService);
            XElement xroot = LoadConfig(wcfPath + "\\Log4Net.config").Root;
            // The lookup starts from the document root, so log4net must be a child of the root; a
            // missing element on the chain throws NullReferenceException.
            return xroot.Element("log4net").Element("root").Element("level").Attribute("value").Value;
        }

        private void SetLogLevelInConfigFile(string logLevel)
        {
            string wcfPath = Path.GetDirectoryName(pathToService);
            XElement xroot = LoadConfig(wcfPath + "\\Log4Net.config").Root;
            xroot.Element("log4net").Element("root").Element("level").Attribute("value").Value = logLevel.ToUpper();
            xroot.Save(wcfPath + "\\Log4Net.config");
        }

        private string GetLogFile()
        {
            string wcfPath = Path.GetDirectoryName(pathToService);
            XElement xroot = LoadConfig(wcfPath + "\\Log4Net.config").Root;
            return xroot.Element("log4net").Element("appender").Element("file").Attribute("value").Value;
        }

        private void SetLogFileInConfigFile()
        {
            string wcfPath = Path.GetDirectoryName(pathToService);
            XElement xroot = LoadConfig(wcfPath + "\\Log4Net.config").Root;
            // The value is written exactly as it was set, without the upper-casing applied to the
            // level.
            xroot.Element("log4net").Element("appender").Element("file").Attribute("value").Value = logFile;
            xroot.Save(wcfPath + "\\Log4Net.config");
        }
        
        #endregion
        #endregion
    }
}
