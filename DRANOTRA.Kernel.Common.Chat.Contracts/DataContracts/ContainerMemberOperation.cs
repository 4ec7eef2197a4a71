using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    [DataContract]
    public enum ContainerMemberOperation
    {
        /// <summary>
        /// Named members serialize by name, while the explicit 0 pins Add as the default for a
        /// missing value.
        /// </summary>
        [EnumMember]
        Add = 0,
        [EnumMember]
        Delete,

        /// <summary>
        /// Names the endpoint uses for these values.
        /// </summary>
        ADD = Add,
        DELETE = Delete
    }
}
