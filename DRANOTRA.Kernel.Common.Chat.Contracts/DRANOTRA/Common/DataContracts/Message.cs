namespace DRANOTRA.Common.DataContracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// One instant message as the front end sends and receives it.
    /// </summary>
    [DataContract]
    public class Message
    {
        #region datamembers

        /// <summary>
        /// The call identifier.
        /// </summary>
        [DataMember]
        public string Call { get; set; }

        /// <summary>
        /// The sender's display name; the front end falls back to SipURI when it is empty.
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// The sender's (or, for an invite, the receiver's) SIP uri.
        /// </summary>
        [DataMember]
        public string SipURI { get; set; }

        /// <summary>
        /// When the message was received.
        /// </summary>
        [DataMember]
        public DateTime Received { get; set; }

        /// <summary>
        /// The text of the message.
        /// </summary>
        [DataMember]
        public string Content { get; set; }

        #endregion
    }
}
