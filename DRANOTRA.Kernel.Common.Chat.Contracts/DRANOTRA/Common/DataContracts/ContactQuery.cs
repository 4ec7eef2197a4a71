namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Names a contact and a group, to add or remove the contact.
    /// </summary>
    [DataContract]
    public class ContactQuery
    {
        #region datamembers

        /// <summary>
        /// The SIP uri of the contact.
        /// </summary>
        [DataMember]
        public string SipUri { get; set; }

        /// <summary>
        /// The group id.
        /// </summary>
        [DataMember]
        public int GroupId { get; set; }

        #endregion
    }
}
