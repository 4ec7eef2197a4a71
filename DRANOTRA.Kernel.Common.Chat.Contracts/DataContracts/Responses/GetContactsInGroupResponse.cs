/*
 * Response holding the contacts found in a group, alongside the RequestId, result and fail reason
 * inherited from LyncResponse.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses
{
    #region

    using System.Collections.Generic;
    using System.Runtime.Serialization;

    #endregion

    /// <summary>
    /// Response for the ContactsFromGroup request
    /// </summary>
    [DataContract]
    [KnownType(typeof(LIContact))]
    public class GetContactsInGroupResponse : LyncResponse
    {
        #region datamembers

        /// <summary>
        /// The KnownType on the class lets the serializer recognize LIContact items in this list.
        /// </summary>
        [DataMember]
        public List<LIContact> ContactsFromGroup { get; set; }
        #endregion
    }
}
