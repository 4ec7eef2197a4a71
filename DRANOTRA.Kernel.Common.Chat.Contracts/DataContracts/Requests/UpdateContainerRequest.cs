/*
 * Sends a container identifier and a list of member updates, each naming a type, value and
 * operation, to the endpoint, then returns success.
 */
namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Requests
{

    using System.Runtime.Serialization;
    using DRANOTRA.Kernel.Common.Chat.Contracts.Interfaces;


    /// <summary>
	/// Update an existing Container.
	/// </summary>
	[DataContract]
	public class UpdateContainerRequest : LyncRequest
    {
        #region datamembers

        [DataMember]
        public int ContainerId { get; set; }

        [DataMember]
        public System.Collections.Generic.List<ContainerMemberUpdate> Updates { get; set; }
        #endregion

        #region methods

        /// <summary>
        /// The fully qualified return type is the same LyncResponse used by the other requests;
        /// success is returned once UpdateContainer comes back.
        /// </summary>
        public override DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts.Responses.LyncResponse Execute(ILiEndpoint endpointWrapper)
        {
            endpointWrapper.UpdateContainer(this);
            return this.Succeeded;
        }

        #endregion
    }
}
