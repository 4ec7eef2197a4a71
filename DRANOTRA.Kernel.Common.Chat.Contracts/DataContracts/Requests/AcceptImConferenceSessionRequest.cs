/*
 * Carries a conference call identifier to the endpoint so it can accept an incoming conference IM
 * call, then replies with success.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region

    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

    #endregion

    [DataContract]
    public class AcceptImConferenceSessionRequest : LyncRequest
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
        /// The response carries this request's RequestID, and any exception from the endpoint
        /// propagates instead of producing a failed response.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.AcceptIncomingConferenceImCall(this);
            return Succeeded;
        }


        #endregion
    }
}
