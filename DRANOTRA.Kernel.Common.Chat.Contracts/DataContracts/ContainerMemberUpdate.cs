namespace DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts
{
    using System;
    using System.Runtime.Serialization;
    /// <summary>
    /// Contains a sip uri, a Tags information and an operation.
    /// </summary>
    [DataContract]
    public class ContainerMemberUpdate
    {
        #region Datamembers

        /// <summary>
        /// Gets or sets the Container member type.
        /// </summary>
        [DataMember]
        public ContainerMemberType Type { get; set; }

        /// <summary>
        /// Gets or sets the Container member value related to the transmitted type.
        /// </summary>
        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the Container member operation.
        /// </summary>
        [DataMember]
        public ContainerMemberOperation Operation { get; set; }

        #endregion
    }
}
