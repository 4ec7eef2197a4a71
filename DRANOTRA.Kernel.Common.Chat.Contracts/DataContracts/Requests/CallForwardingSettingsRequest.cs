/*
 * Carries a call forwarding setting as serialized data only, because executing this request is not
 * supported.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    using System;
    using System.Runtime.Serialization;

    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;


    [DataContract]
    public class CallForwardingSettingsRequest : LyncRequest
    {
        #region datamembers

        /// <summary>
        /// The requested setting
        /// </summary>
        [DataMember]
        public CallForwardingSettings CallForwardingSetting { get; set; }

        #endregion

        #region methods

        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            // Every call throws NotSupportedException without touching the endpoint, so calling
            // Execute on this request always fails and the setting is usable only as data.
            throw new NotSupportedException();
        }

        #endregion
    }
}
