/*
 * Sends a contact and a target group identifier to the endpoint to be added, then reports success.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{

    using System.Runtime.Serialization;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;


    /// <summary>
    /// Add a contact to the roster.
    /// </summary>
    [DataContract]
    public class AddContactRequest : LyncRequest
    {
        #region datamembers

        [DataMember]
        public LIContact Contact { get; set; }

        /// <summary>
        /// The group identifier is sent as given, with no range or zero check before the endpoint
        /// call.
        /// </summary>
        [DataMember]
        public int GroupId { get; set; }
        #endregion

        #region methods

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.AddContact(this);
            // Success here only means AddContact returned without throwing.
            return this.Succeeded;
        }

        #endregion
    }
}
