using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    /// <summary>
    /// Call Forwarding Settings data for a user
    /// </summary>
    [DataContract]
    public class CallForwardingSettings
    {
            [DataMember]
            public bool IsVMEnabled { get; set; }

            /// <summary>
            /// KeyValuePair<"PhoneType", "PhoneNumber">
            /// </summary>
            [DataMember]
            public List<KeyValuePair<string, string>> PhoneNumbers { get; set; }

            [DataMember]
            public bool IsEVEnabled { get; set; }

            [DataMember]
            public bool IsWorkHours { get; set; }

            /// <summary>
            /// Delegates and Team serve CFForwardToDelegate, CFSimRingDelegates and CFSimRingTeam
            /// on the endpoint.
            /// </summary>
            [DataMember]
            public List<string> Delegates { get; set; }

            [DataMember]
            public List<string> Team { get; set; }

            /// <summary>
            /// Present call forwarding type of the user
            /// </summary>
            [DataMember]
            public string CFType { get; set; }
            [DataMember]
            public string Current { get; set; }
    }
}
