/*
 * WCF service contract with one operation that returns image data as a stream for a user SIP
 * string.
 */
using System;
using System.IO;
using System.ServiceModel;

namespace DRANOTRA.Kernel.Common.AD.Contracts
{
    [ServiceContract]
    public interface IImageService
    {
        [OperationContract]
        Stream GetImage(String userSIP);
    }
}
