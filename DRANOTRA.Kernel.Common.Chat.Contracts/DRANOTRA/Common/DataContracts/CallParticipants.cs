namespace DRANOTRA.Common.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// The participants of one call.
    /// </summary>
    [DataContract]
    public class CallParticipants
    {
        #region datamembers

        /// <summary>
        /// The call identifier.
        /// </summary>
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// The participants.
        /// </summary>
        [DataMember]
        public List<Contact> Participants { get; set; }

        #endregion
    }
}
