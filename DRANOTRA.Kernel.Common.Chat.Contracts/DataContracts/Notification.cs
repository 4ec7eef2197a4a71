/*
 * Carries pending invitations as data contracts. NotificationInvites wraps a sequence of
 * Notification entries, and each entry holds a sender, an invite type, a presence state as text
 * and the time it was raised.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    [DataContract]
    public class NotificationInvites
    {
        /// <summary>
        /// Declared as IEnumerable, so producers may assign any sequence; the endpoint's GetInvites
        /// returns this wrapper.
        /// </summary>
        [DataMember]
        public IEnumerable<Notification> Notifications { get; set; }
    }

    [DataContract]
    public class Notification
    {
        [DataMember]
        public string Sender { get; set; }

        [DataMember]
        public InviteType Invite { get; set; }

        [DataMember]
        public string PresenceStringState { get; set; }

        [DataMember]
        public DateTime NotificationTime { get; set; }
    }
}
