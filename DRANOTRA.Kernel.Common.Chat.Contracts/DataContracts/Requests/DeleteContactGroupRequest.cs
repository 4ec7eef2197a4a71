/*
 * Asks the endpoint to delete a contact group by its integer identifier and returns success
 * afterward.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{

    using System.Runtime.Serialization;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;


    /// <summary>
    /// Delete a Contact Group from the roster.
    /// </summary>
    [DataContract]
    public class DeleteContactGroupRequest : LyncRequest
    {
        #region datamembers

        /// <summary>
        /// This is the identifier of the group to delete; zero or unknown values are not rejected
        /// here and reach the endpoint unchanged.
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        #endregion

        #region methods

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.DeleteContactGroup(this);
            return this.Succeeded;
        }

        #endregion
    }
}
