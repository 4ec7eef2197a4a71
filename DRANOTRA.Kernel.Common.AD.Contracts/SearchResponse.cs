/*
 * WCF data contract that carries a search result as a sequence of chat contacts; only the Contacts
 * property is a data member and is serialized, and it reads and writes the private backing field.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DRANOTRA.Kernel.Common.AD.Contracts
{
    [DataContract]
    public class SearchResponse
    {
        private IEnumerable<DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.LIContact> contacts;

        [DataMember]
        public IEnumerable<DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.LIContact> Contacts { get => contacts; set => contacts = value; }
    }
}
