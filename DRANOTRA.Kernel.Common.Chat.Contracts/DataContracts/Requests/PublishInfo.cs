using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    [DataContract]
    public enum PublishInfo
    {
        /// <summary>
        /// Chooses which of presence and note a publish sends. Both sends the two together.
        /// </summary>
        [EnumMember]
        OnlyPresence = 0,
        [EnumMember]
        OnlyNote,
        [EnumMember]
        Both,

        /// <summary>
        /// Names the endpoint, the chat service and the front end use for these values.
        /// </summary>
        AVAILABILITY = OnlyPresence,
        Availability = OnlyPresence,
        NOTE = OnlyNote,
        Note = OnlyNote,
        NOTE_AND_AVAILABILITY = Both,
        AllInfo = Both
    }
}
