namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The typing state of a remote participant in a call.
    /// </summary>
    [DataContract]
    public class RemoteComposingState
    {
        #region datamembers

        /// <summary>
        /// The call identifier.
        /// </summary>
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// The display name of the remote participant.
        /// </summary>
        [DataMember]
        public string RemoteParticipantDisplayName { get; set; }

        /// <summary>
        /// The composing state.
        /// </summary>
        [DataMember]
        public string ComposingState { get; set; }

        #endregion
    }
}
