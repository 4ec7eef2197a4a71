using System.Collections.Generic;
using System.Runtime.Serialization;
using DRANOTRA.Common.DataContracts;


namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    /// <summary>
    /// DataContract
    ///     It is used in the Conversation notification.
    ///     There are 2 types of Conversation notification.
    ///         One is explicit, another is implicit
    ///         The meaning of explicit/implicit is different with Session Based Notification.
    ///     For explicit notification, it sends only one Conversation notification for one Conversation update.
    ///     For implicit notification, it sends many Conversation notifications for one Conversation update.
    /// If Conversation notification is sent when new contact is incoming for IM Session, only Conversationupdate.IncomingCalls field should be set and sent to client.
    /// Likewise if Transit Message notification is sent, only Conversationupdate.Messages field should be set.
    /// </summary>
    [DataContract]
    public class Conversationupdate
    {
        /// <summary>
        /// Any member may be null, because one notification sets only the fields that apply to it.
        /// Readers must check each one before enumerating.
        /// </summary>
        [DataMember]
        public IEnumerable<string> AcceptedCalls { get; set; }

        [DataMember]
        public List<KeyValuePair<string, string>> IncomingCalls { get; set; }

        [DataMember]
        public List<KeyValuePair<string, string>> IncomingConferenceCalls { get; set; }


        [DataMember]
        public IEnumerable<string> TerminatedCalls { get; set; }

        [DataMember]
        public IEnumerable<IMMessage> Messages { get; set; }

        [DataMember]
        public IEnumerable<RemoteComposing> RemoteComposingStates { get; set; }

        /// <summary>
        /// Keyed by call id, each entry listing that call's participants.
        /// </summary>
        [DataMember]
        public Dictionary<string, List<LIContact>> CallParticipantsList { get; set; }

        [DataMember]
        public IEnumerable<RoleBoard> RoleBoards { get; set; }

        [DataMember]
        public IEnumerable<TagNotification> TagNotifications { get; set; }
    }
}
