/*
 * Toast data taken by SendPush; Send writes Title and SubTitle as the toast's two text elements.
 */
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.MPN.Utility
{
    [DataContract]
    public class Toast
    {
        [DataMember]
        public string ChannelUri { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string SubTitle { get; set; }
    }
}
