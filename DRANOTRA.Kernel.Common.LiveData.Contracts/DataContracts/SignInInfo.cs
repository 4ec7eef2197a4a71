namespace DRANOTRA.Kernel.Common.LiveData.Contracts.DataContracts
{
  using DRANOTRA.Common.Configuration.DataContracts;

  /// <summary>
  /// Represents the SignIn Information
  /// </summary>
  [System.Runtime.Serialization.DataContract]
  public class SignInInfo
  {
    /// <summary>
    /// The SIP URI
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public string SipUri { get; set; }

    /// <summary>
    /// Gets or sets the device id.
    /// </summary>
    /// <value>The device id.</value>
    [System.Runtime.Serialization.DataMember]
    public string DeviceId { get; set; }

    /// <summary>
    /// Gets or sets the type of the device.
    /// </summary>
    /// <value>The type of the device.</value>
    [System.Runtime.Serialization.DataMember]
    public DeviceType DeviceType { get; set; }

    /// <summary>
    /// Gets or sets the callback URI.
    /// </summary>
    /// <value>The callback URI.</value>
    [System.Runtime.Serialization.DataMember]
    public string CallbackUri { get; set; }

    /// <summary>
    /// Gets or sets the device version.
    /// </summary>
    /// <value>The device version.</value>
    [System.Runtime.Serialization.DataMember]
    public string DeviceVersion { get; set; }
  }
}
