namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Names a participant of a call, to invite, eject or promote.
    /// </summary>
    [DataContract]
    public class ConversationParticipant
    {
        #region datamembers

        /// <summary>
        /// The call identifier.
        /// </summary>
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// The SIP uri of the participant.
        /// </summary>
        [DataMember]
        public string SIPUri { get; set; }

        #endregion
    }
}
