/*
 * Serializable record of one contact group: a numeric id, a name and a free-form data string.
 */
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    [DataContract]
    public class LIContactGroup
    {
        [DataMember]
        public int GroupID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string GroupData { get; set; }
    }
}
