/*
 * Sends a list of user URIs to the endpoint for a one-off presence query and returns a success
 * response.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region

    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

    #endregion

    /// <summary>
    /// Request to manually query presence.
    /// </summary>
    [DataContract]
    public class QueryPresenceRequest : LyncRequest
    {
        #region datamembers

        /// <summary>
        /// A list of users.
        /// </summary>
        [DataMember]
        public List<string> Uris { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// Presence results are not part of this response, which only carries the RequestID and a
        /// Succeeded result.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            // The whole list goes in one call, and an empty or null list is passed through without
            // a check here.
            endpointWrapper.QueryPresence(this);
            return this.Succeeded;
        }

        #endregion
    }
}
