namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// An incoming (conference) IM call waiting to be accepted.
    /// </summary>
    [DataContract]
    public class IMInvitation
    {
        #region datamembers

        /// <summary>
        /// The call identifier.
        /// </summary>
        [DataMember]
        public string CallId { get; set; }

        /// <summary>
        /// Who calls.
        /// </summary>
        [DataMember]
        public string Caller { get; set; }

        #endregion
    }
}
