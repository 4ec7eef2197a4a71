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
        Both
    }
}
