namespace DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts
{
  using System.ServiceModel;

  /// <summary>
  /// Provides services around Photography and the like
  /// </summary>
  [ServiceContract]
  public interface IPictureService
  {
    /// <summary>
    /// Sets the user image.
    /// </summary>
    /// <param name="sipUri">The SIP URI.</param>
    /// <param name="image">The image.</param>
    [OperationContract]
    void SetUserPhoto(string sipUri, byte[] image);

    /// <summary>
    /// Gets the user photo.
    /// </summary>
    /// <param name="sipuri">The sipuri.</param>
    [OperationContract]
    byte[] GetUserPhoto(string sipuri);

    /// <summary>
    /// Sets the large user image.
    /// </summary>
    /// <param name="sipUri">The SIP URI.</param>
    /// <param name="image">The image.</param>
    [OperationContract]
    void SetLargeUserPhoto(string sipUri, byte[] image);

    /// <summary>
    /// Gets the large user photo.
    /// </summary>
    /// <param name="sipuri">The sipuri.</param>
    [OperationContract]
    byte[] GetLargeUserPhoto(string sipuri);
  }
}
