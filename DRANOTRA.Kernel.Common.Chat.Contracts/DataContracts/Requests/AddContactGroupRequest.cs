/*
 * Passes a contact group to the endpoint to be added, then answers with a success response tied to
 * this request.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{

    using System.Runtime.Serialization;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;


    /// <summary>
    /// Add a contact group to the roster.
    /// </summary>
    [DataContract]
    public class AddContactGroupRequest : LyncRequest
    {
        #region datamembers

        [DataMember]
        public LIContactGroup Group { get; set; }

        #endregion

        #region methods

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            // Success is returned only after this call comes back; if it throws, no response is
            // built.
            endpointWrapper.AddContactGroup(this);
            return this.Succeeded;
        }


        /// <summary>
        /// Builds the response through the request-taking constructor, which copies RequestID, so
        /// the result matches the base property; each read creates a new response object.
        /// </summary>
        public override DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses.LyncResponse Succeeded
        {
            get
            {
                return new LyncResponse(this, RequestResult.Succeeded);
            }
        }

        #endregion
    }
}
