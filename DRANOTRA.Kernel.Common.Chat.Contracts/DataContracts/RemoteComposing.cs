/*
 * Holds one remote participant's composing state for a call, as carried in
 * Conversationupdate.RemoteComposingStates, with a local UTC arrival stamp.
 */
using System;
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    /// <summary>
    /// DataContracts
    /// </summary>
    [DataContract]
    public class RemoteComposing
    {
        public RemoteComposing(string callId, string participant, string state)
        {
            CallId = callId;
            RemoteParticipantDisplayName = participant;
            ComposingState = state;
            Received = DateTime.Now.ToUniversalTime();
        }

        [DataMember]
        public string CallId { get; set; }
        [DataMember]
        public string RemoteParticipantDisplayName { get; set; }
        /// <summary>
        /// Not a DataMember, so the receive time is never serialized and is set only by the
        /// constructor.
        /// </summary>
        public DateTime Received { get; private set; }
        [DataMember]
        public string ComposingState { get; set; }
    }
}
