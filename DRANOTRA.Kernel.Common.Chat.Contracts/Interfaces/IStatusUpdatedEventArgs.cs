/*
 * Holds the data for the endpoint's two events. A status update gives the sender's URI and a
 * changed flag. A presence change gives a SIP URI, its availability and an IsSelf flag.
 */
using System;

using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces
{
    public class StatusUpdatedEventArgs : EventArgs
    {
        public string SenderUri { get; set; }
        public bool StatusChangedEvent { get; set; }
    }

    public class ContactPresenceChangedEventArgs : EventArgs
    {
        public string SipURI { get; set; }
        public PresenceStateAvailability Availability { get; set; }
        public bool IsSelf { get; set; }
    }
}
