/*
 * Holds one ping reply as plain properties, copied from PingRoundTripEventArgs in
 * MainWindow.OnPingComplete.
 */
using System;

namespace DRANOTRA.Monitor.ServiceMonitor
{
    public class PingObject
    {
        #region Properties
        public string HostName { get; set; }

        public DateTime PingSent { get; set; }

        public DateTime LastReply { get; set; }

        public string Result { get; set; }
        #endregion
    }
}
