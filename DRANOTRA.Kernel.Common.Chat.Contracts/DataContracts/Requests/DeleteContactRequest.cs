/*
 * Asks the endpoint to remove a contact identified by its URI string, then answers with success.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{

    using System.Runtime.Serialization;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;


    /// <summary>
    /// Delete a Contact from the roster.
    /// </summary>
    [DataContract]
    public class DeleteContactRequest : LyncRequest
    {
        #region datamembers

        /// <summary>
        /// This is the URI of the contact to delete; null or empty values are not rejected here and
        /// are handed to the endpoint as they are.
        /// </summary>
        [DataMember]
        public string Uri { get; set; }

        #endregion

        #region methods

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.DeleteContact(this);
            return this.Succeeded;
        }

        #endregion
    }
}
