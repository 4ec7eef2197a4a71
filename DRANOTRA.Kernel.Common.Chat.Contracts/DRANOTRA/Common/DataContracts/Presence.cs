namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A user's presence as the front end shows it. Clients send these names as text; the front
    /// end parses them ignoring case.
    /// </summary>
    [DataContract]
    public enum Presence
    {
        [EnumMember]
        Online = 0,
        [EnumMember]
        Away,
        [EnumMember]
        Be_Right_Back,
        [EnumMember]
        Busy,
        [EnumMember]
        Do_Not_Disturb,
        [EnumMember]
        Offline_By_Request,
        [EnumMember]
        OffWork,
        [EnumMember]
        Unknown,
        [EnumMember]
        On_The_Phone,

        /// <summary>
        /// The names the chat service uses for the same values.
        /// </summary>
        BeRightBack = Be_Right_Back,
        DoNotDisturb = Do_Not_Disturb,
        Offline = Offline_By_Request
    }
}
