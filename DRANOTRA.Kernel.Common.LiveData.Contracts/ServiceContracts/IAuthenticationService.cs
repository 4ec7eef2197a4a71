namespace DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts
{
  using System.Collections.Generic;
  using System.ServiceModel;
  using DRANOTRA.Common.Configuration.DataContracts;
  using DRANOTRA.Kernel.Common.LiveData.Contracts.DataContracts;

  /// <summary>
  /// Provides services around authentication of users
  /// </summary>
  [ServiceContract]
  public interface IAuthenticationService
  {
    /// <summary>
    /// Signs in the user on the device
    /// </summary>
    /// <param name="sipUri">The SIP URI.</param>
    /// <param name="deviceId">The device id.</param>
    /// <param name="deviceType">Type of the device.</param>
    /// <param name="ticket">The ticket.</param>
    /// <param name="callbackUri">The callback URI</param>
    /// <param name="deviceVersion">The device version.</param>
    /// <remarks>To generate the sipUri param simply combine SIP+: with a valid sip address</remarks>
    [OperationContract]
    void SignInUser(string sipUri, string deviceId, DeviceType deviceType, string ticket, string callbackUri, string deviceVersion);

    /// <summary>
    /// Gets the user sign in info.
    /// </summary>
    /// <param name="sipUri">The SIP URI.</param>
    [OperationContract]
    IEnumerable<SignInInfo> GetUserSignInInfo(string sipUri);

    /// <summary>
    /// Updates the notification URI
    /// </summary>
    /// <param name="ticket">The user/device ticket</param>
    /// <param name="callbackUri">The new notification uri.</param>
    [OperationContract]
    void UpdateSignInInfo(string ticket, string callbackUri);

    /// <summary>
    /// Signs out the user associated with the device.
    /// </summary>
    /// <param name="ticket">The user device ticket.</param>
    [OperationContract]
    void SignOutUser(string ticket);

    /// <summary>
    /// Gets the channel URI.
    /// </summary>
    [OperationContract]
    string GetChannelUri(string ticket);
  }
}
