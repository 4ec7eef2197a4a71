/*
 * Hands a list of user URIs to the endpoint to end presence subscriptions, then acknowledges with
 * success.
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
    /// Request to unsubscribe from presence.
    /// </summary>
    [DataContract]
    public class UnsubscribeFromPresenceRequest : LyncRequest
    {
        #region datamembers

        /// <summary>
        /// A list of users set on subscription.
        /// </summary>
        [DataMember]
        public List<string> Uris { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// Success comes from the inherited property, so the response only echoes RequestID and
        /// holds no per-URI outcome; the caller sees a problem only if the endpoint throws.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.UnsubscribeFromPresence(this);
            return Succeeded;
        }

        #endregion
    }
}
