/*
 * Registers the process as an automatically started Windows service and, after installation,
 * writes the file named by ExchangeDat beside the service executable. The file holds the
 * installer's Username on one line and its Password as Base64 of the UTF-8 bytes. The folder comes
 * from the service's ImagePath registry value, which GetPath reads.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace DRANOTRA.Kernel.Calendar.CalService
{
    /// <summary>
    /// Standard windows service installer class
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Provides Integration to EWS to retrieve calendar information";
            this.serviceInstaller1.DisplayName = "EVBERO CalendarService ";
            this.serviceInstaller1.ServiceName = "EVBERO CalendarService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                    this.serviceProcessInstaller1,
                    this.serviceInstaller1});
        }

        private System.ComponentModel.IContainer components = null;
        private const string ExchangeDat = "exchange.dat";

        /// <summary>
        /// Standard contructor
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            try
            {
                // The folder is read back from the service's registry entry, so this must run
                // after the base installer has registered the service.
                var location = Path.GetDirectoryName(GetPath(serviceInstaller1.ServiceName));
                if (File.Exists(location + @"\" + ExchangeDat))
                    File.Delete(location + @"\" + ExchangeDat);

                using (var sw = File.CreateText(location + @"\" + ExchangeDat  ))
                {
                    var password = serviceProcessInstaller1.Password;

                    // WriteLine then Write gives a two-line file with no newline after the encoded
                    // password.
                    sw.WriteLine(serviceProcessInstaller1.Username);

                    sw.Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(password)));
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed write does not fail the installation.
                Context.LogMessage(string.Format("Error {0}", ex));
            }
            base.OnAfterInstall(savedState);
        }

        #region Drama du prod

        private string GetPath(string serviceName)
        {
            var result = string.Empty;
            try
            {
                // A missing key in the chain makes OpenSubKey return null; the next call then
                // throws, and the catch leaves the result empty.
                var key = Registry.LocalMachine.OpenSubKey("System").OpenSubKey("CurrentControlSet")
                    .OpenSubKey("Services").OpenSubKey(serviceName);

                result = (String)key.GetValue("ImagePath");

                if (!string.IsNullOrEmpty(result))
                {
                    // Strips characters such as the quotes around a registered path, so
                    // "C:\Svc\Cal.exe" in quotes becomes C:\Svc\Cal.exe.
                    var trim = Path.GetInvalidPathChars();
                    for (int i = 0; i < trim.Count(); i++)
                    {
                        result = result.Replace(trim[i].ToString(), "");
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        #endregion Drama du prod

    }
}
