namespace DRANOTRA.Common.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Tells the front end that a tagged contact's presence changed: a TagNotification under the
    /// name the front end's IMUpdate carries.
    /// </summary>
    [DataContract]
    public class TagInformation : TagNotification
    {
    }
}
