namespace DRANOTRA.Common.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// The roles in a call: whether it is a (locked) conference, its leaders and attendees.
    /// </summary>
    [DataContract]
    public class RoleBoard
    {
        #region datamembers

        /// <summary>
        /// The call identifier.
        /// </summary>
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// Whether the call is a conference.
        /// </summary>
        [DataMember]
        public bool IsConference { get; set; }

        /// <summary>
        /// Whether the conference is locked.
        /// </summary>
        [DataMember]
        public bool IsLocked { get; set; }

        /// <summary>
        /// The SIP uris of the leaders.
        /// </summary>
        [DataMember]
        public List<string> Leaders { get; set; }

        /// <summary>
        /// The SIP uris of the attendees.
        /// </summary>
        [DataMember]
        public List<string> Attendees { get; set; }

        #endregion
    }
}
