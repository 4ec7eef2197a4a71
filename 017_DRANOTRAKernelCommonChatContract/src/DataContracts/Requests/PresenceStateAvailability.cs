using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    [DataContract]
    public enum PresenceStateAvailability
    {
        [EnumMember]
        Online = 0,
        [EnumMember]
        Away,
        [EnumMember]
        BeRightBack,
        [EnumMember]
        Busy,
        [EnumMember]
        DoNotDisturb,
        [EnumMember]
        Offline,
        [EnumMember]
        Offwork,
        [EnumMember]
        Unknown,
        /// <summary>
        /// NoChange lets a publish leave the current availability as it is. The other values set an
        /// actual state.
        /// </summary>
        [EnumMember]
        NoChange,
    }
}
