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
        /// <summary>
        /// The front end's on-the-phone state; nothing on the server side maps to it.
        /// </summary>
        [EnumMember]
        On_The_Phone,

        /// <summary>
        /// Names the endpoint, the chat service and the front end use for these values.
        /// </summary>
        Available = Online,
        OffWork = Offwork,
        OutOfOffice = Offwork,
        NotDefined = Unknown
    }
}
