/*
 * Data-contract tile data: a count and a title for a tile message.
 */
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.MPN.Utility
{
    [DataContract]
    public class Tile
    {
        [DataMember]
        public int Count { get; set; }
        [DataMember]
        public string Title { get; set; }
    }
}
