namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region

    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

    #endregion

    /// <summary>
    /// Opens an IM conversation with the listed contacts, an optional first message and a window
    /// subject.
    /// </summary>
    [DataContract]
    public class InitiateImSessionRequest : LyncRequest
    {
        #region datamembers

        /// <summary>
        /// The SipUris of the contacts to add to the conversation window
        /// </summary>
        [DataMember]
        public List<string> Uris { get; set; }

        /// <summary>
        /// The message to send when the session is opened.
        /// </summary>
        [DataMember]
        public IMMessage Message { get; set; }

        /// <summary>
        /// The IM Window subject
        /// </summary>
        [DataMember]
        public string Subject { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// Unlike most requests, the response comes from the endpoint, so its result and payload
        /// are whatever BeginInitiateImSession returns.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            return endpointWrapper.BeginInitiateImSession(this);
        }

        #endregion
    }
}
