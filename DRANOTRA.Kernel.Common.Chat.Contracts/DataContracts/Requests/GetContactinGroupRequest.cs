namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{
    #region
    using System.Runtime.Serialization;
    using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;

    #endregion

    /// <summary>
    /// Request to get the contacts in a group.
    /// </summary>
    [DataContract]
    public class GetContactinGroupRequest : LyncRequest
    {
        #region datamembers

        /// <summary>
        /// The identifier of the group.
        /// </summary>
        [DataMember]
        public int GroupId { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// Always throws NotSupportedException; GroupId is never used here.
        /// </summary>
        public override LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            throw new System.NotSupportedException();
        }
        #endregion
    }
}
