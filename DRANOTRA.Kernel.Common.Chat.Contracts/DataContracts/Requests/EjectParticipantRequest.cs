namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region

    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

    #endregion
    /// <summary>
    /// Request to eject a participant
    /// </summary>
    [DataContract]
    public class EjectParticipantRequest : LyncRequest
    {
        #region datamembers

        /// <summary>
        /// The conference call identifier.
        /// </summary>
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// The target participant sip Uri.
        /// </summary>
        [DataMember]
        public string Uri { get; set; }
       

        #endregion

        #region methods

        /// <summary>
        /// Ejects the participant given by Uri from the conference given by CallId; neither is
        /// checked here.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            // An exception from the endpoint propagates and no success response is built.
            endpointWrapper.EjectParticipant(this);
            return Succeeded;
        }

 

        #endregion
    }
}
