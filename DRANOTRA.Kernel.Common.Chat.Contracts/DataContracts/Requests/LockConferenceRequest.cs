/*
 * Asks the endpoint to lock an existing conference, identified by its call identifier, and returns
 * a success response.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region

    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

    #endregion

    /// <summary>
    /// Request to Lock an existing conference.
    /// </summary>
    [DataContract]
    public class LockConferenceRequest : LyncRequest
    {
        #region datamembers

        /// <summary>
        /// The conference call identifier.
        /// </summary>
        [DataMember]
        public string CallId { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// The endpoint call finishes before the response is built, so success reflects only that
        /// LockConference returned; an exception reaches the caller with no response.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.LockConference(this);
            return Succeeded;
        }

        #endregion
    }
}
