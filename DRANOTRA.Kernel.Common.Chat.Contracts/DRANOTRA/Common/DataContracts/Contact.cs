namespace DRANOTRA.Common.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// A contact as the front end shows it, built from the chat service's LIContact.
    /// </summary>
    [DataContract]
    public class Contact
    {
        #region datamembers

        /// <summary>
        /// The SIP uri of the contact.
        /// </summary>
        [DataMember]
        public string SipUri { get; set; }

        /// <summary>
        /// The display name; the front end falls back to the SIP uri when it is empty.
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// The presence of the contact.
        /// </summary>
        [DataMember]
        public Presence Presence { get; set; }

        /// <summary>
        /// Whether the contact's photo may be shown.
        /// </summary>
        [DataMember]
        public bool IsAllowedToShowPhoto { get; set; }

        /// <summary>
        /// Whether the contact is tagged for presence alerts.
        /// </summary>
        [DataMember]
        public bool IsTagged { get; set; }

        /// <summary>
        /// Where the photo can be fetched.
        /// </summary>
        [DataMember]
        public string WebPhotoUri { get; set; }

        /// <summary>
        /// Identity of the photo through its hash value.
        /// </summary>
        [DataMember]
        public string PhotoHashValue { get; set; }

        /// <summary>
        /// The personal or out-of-office note.
        /// </summary>
        [DataMember]
        public string Note { get; set; }

        /// <summary>
        /// The e-mail address.
        /// </summary>
        [DataMember]
        public string EmailAddress { get; set; }

        /// <summary>
        /// The job title.
        /// </summary>
        [DataMember]
        public string JobTitle { get; set; }

        /// <summary>
        /// The ids of the groups the contact is in.
        /// </summary>
        [DataMember]
        public List<int> ContactGroups { get; set; }

        /// <summary>
        /// The phone numbers of the contact.
        /// </summary>
        [DataMember]
        public IEnumerable<PhoneNumber> PhoneNumbers { get; set; }

        /// <summary>
        /// The icon uri.
        /// </summary>
        [DataMember]
        public string IconUri { get; set; }

        /// <summary>
        /// Whether Enterprise Voice is enabled for the user.
        /// </summary>
        [DataMember]
        public bool IsEVEnabled { get; set; }

        #endregion
    }
}
