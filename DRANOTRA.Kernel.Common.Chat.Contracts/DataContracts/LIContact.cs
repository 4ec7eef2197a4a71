using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests;


namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    /// <summary>
    /// Wire contract for one contact. Renaming a DataMember changes the serialized name and breaks
    /// peers built against the old name.
    /// </summary>
    [DataContract]
    public class LIContact
    {
        [DataMember]
        public string Uri { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public bool IsTagged { get; set; }
        [DataMember]
        public List<int> ContactGroups { get; set; }
        [DataMember]
        public PresenceStateAvailability Presence { get; set; }

        [DataMember]
        public string PhotoUri { get; set; }
        /// <summary>
        /// Identity of photo though hash value
        /// </summary>
        [DataMember]
        public string PhotoHashValue { get; set; }
        /// <summary>
        /// Check whether the contact is allowed to show photo. Perhaps set to false if user blocked the contact
        /// </summary>
        [DataMember]
        public bool IsAllowedToShowPhoto { get; set; }
        [DataMember]
        public string NoteValue { get; set; }
        [DataMember]
        public string EmailAddress { get; set; }

        /// <summary>
        /// To store phonenumbers of the contact.
        /// Key - FriendlyType ("Mobile", "Work", "Home" etc.) as per server
        /// Value - Contact Number
        /// </summary>
        [DataMember]
        public Dictionary<string, string> PhoneNumbers { get; set; }
        [DataMember]
        public string IconUri { get; set; }
        [DataMember]
        public string JobTitle { get; set; }

        /// <summary>
        /// Separate from CallForwardingSettings.IsEVEnabled; nothing here keeps the two in step.
        /// </summary>
        [DataMember]
        public bool IsEVEnabled { get; set; }
    }
}
