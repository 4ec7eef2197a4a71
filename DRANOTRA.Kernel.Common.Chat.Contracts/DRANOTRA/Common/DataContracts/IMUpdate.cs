namespace DRANOTRA.Common.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Everything that happened in the user's conversations since the last update. The front end never leaves a list null.
    /// </summary>
    [DataContract]
    public class IMUpdate
    {
        #region datamembers

        /// <summary>
        /// Calls the other side accepted.
        /// </summary>
        [DataMember]
        public IEnumerable<string> AcceptedCalls { get; set; }

        /// <summary>
        /// Incoming IM calls.
        /// </summary>
        [DataMember]
        public List<IMInvitation> IncomingCalls { get; set; }

        /// <summary>
        /// Incoming conference calls.
        /// </summary>
        [DataMember]
        public List<IMInvitation> IncomingConferenceCalls { get; set; }

        /// <summary>
        /// Calls that ended.
        /// </summary>
        [DataMember]
        public IEnumerable<string> TerminatedCalls { get; set; }

        /// <summary>
        /// Received messages.
        /// </summary>
        [DataMember]
        public IEnumerable<Message> Messages { get; set; }

        /// <summary>
        /// Typing states of remote participants.
        /// </summary>
        [DataMember]
        public IEnumerable<RemoteComposingState> RemoteComposingStates { get; set; }

        /// <summary>
        /// The participants per call.
        /// </summary>
        [DataMember]
        public List<CallParticipants> ParticipantList { get; set; }

        /// <summary>
        /// The roles per call.
        /// </summary>
        [DataMember]
        public IEnumerable<RoleBoard> RoleBoards { get; set; }

        /// <summary>
        /// Presence changes of tagged contacts.
        /// </summary>
        [DataMember]
        public IEnumerable<TagInformation> TagNotifications { get; set; }

        #endregion
    }
}
