/*
 * Response returning a list of contacts, each with presence, photo, note and phone details.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses
{
    [DataContract]
    public class QueryPresenceExplicitResponse : LyncResponse
    {
        [DataMember]
        public List<LIContact> SearchContactsResult { get; set; }
    }
}
