namespace DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts
{
  using System.ServiceModel;

  /// <summary>
  /// Provides services around statisitcs
  /// </summary>
  [ServiceContract]
  public interface IStatsService
  {
    /// <summary>
    /// Updates the amount of users on each platform
    /// </summary>
    /// <param name="wp7">How many wp7</param>
    /// <param name="iphone">How many iphone</param>
    /// <param name="ipad">How many ipads</param>
    /// <param name="android">How many android</param>
    [OperationContract]
    void UpdateUserStats(int wp7, int iphone, int ipad, int android);

    /// <summary>
    /// Updates the messages stats.
    /// </summary>
    /// <param name="sent">The sent.</param>
    /// <param name="received">The received.</param>
    /// <param name="callviawork">Number calls placed via work.</param>
    [OperationContract]
    void UpdateMessagesStats(int sent, int received, int callviawork);
  }
}
