/*
 * A response contract that returns the current call-forwarding settings as one data member, in
 * addition to whatever LyncResponse carries.
 */
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses
{
    [DataContract]
    public class CallForwardingSettingsResponse : LyncResponse
    {
        [DataMember]
        public CallForwardingSettings CurrentCallForwardingSettings { get; set; }

    }
}
