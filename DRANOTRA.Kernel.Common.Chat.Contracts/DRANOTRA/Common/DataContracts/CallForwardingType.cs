namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The kinds of call forwarding; the names are the CFType texts the chat service reports.
    /// </summary>
    [DataContract]
    public enum CallForwardingType
    {
        [EnumMember]
        Disable = 0,
        [EnumMember]
        Forward,
        [EnumMember]
        Simultaneously
    }
}
