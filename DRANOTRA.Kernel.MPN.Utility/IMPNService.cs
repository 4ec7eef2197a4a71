/*
 * WCF service contract with two operations: sending a toast, or sending a raw notification to a
 * channel URI.
 */
using System.ServiceModel;

namespace DRANOTRA.Kernel.MPN.Utility
{
    [ServiceContract]
    public interface IMPNService
    {
        [OperationContract]
        void SendPush(Toast toast);

        [OperationContract]
        void SendRawNotification(string channelUri, string type);
    }
}
