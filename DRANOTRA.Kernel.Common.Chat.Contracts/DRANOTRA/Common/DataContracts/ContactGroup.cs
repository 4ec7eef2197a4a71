namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A contact group as the front end shows it.
    /// </summary>
    [DataContract]
    public class ContactGroup
    {
        #region datamembers

        /// <summary>
        /// The group id (LIContactGroup.GroupID).
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// The group name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        #endregion
    }
}
