/*
 * Serves user photos over HTTP GET by forwarding each request to a picture service reached over
 * net.tcp. Each call builds its own channel factory from the LiveDataPictureServer setting and
 * decodes the Base64 image name in the URL into a user identifier. It then requests the photo and
 * returns the bytes as a JPEG stream. When no photo comes back, it requests a fixed fallback
 * picture instead. Any failure reaches the client as an HTTP 400 carrying the exception message,
 * and the factory is closed or aborted in finally.
 */
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using log4net;
using System;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.IO;
using System.Diagnostics;

namespace DRANOTRA.FrontEnd.Service
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [ServiceContract]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class ImageService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The image name segment must be Base64-encoded UTF-8. A value that cannot be decoded
        /// becomes an empty identifier, which is still sent to the picture service.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "getimage/{imageName}")]
        public Stream GetImage(string imageName)
        {
            IPictureService pictureClient = null;
            ChannelFactory<IPictureService> factory = null;
            var stopWatch = Stopwatch.StartNew();
            try
            {
                // The endpoint is built fresh on every call. With PerCall instancing, nothing is
                // reused between requests.
                var svcUrl = "net.tcp://" + ConfigurationManager.AppSettings["LiveDataPictureServer"] + "/livedatapicture";
                factory = new ChannelFactory<IPictureService>(new NetTcpBinding(), new EndpointAddress(new Uri(svcUrl), new SpnEndpointIdentity(string.Empty)));

                pictureClient = factory.CreateChannel();
                // The content type is set before the backend call. Because the operation returns a
                // Stream, the body goes out as raw bytes with this type rather than as JSON.
                WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
                var data = pictureClient.GetUserPhoto(imageName.DecodeFromBase64());
                // A null result means the service returned no photo for that user, so the picture
                // for a fixed fallback identifier is fetched instead. If that is also null, the
                // MemoryStream constructor throws, and the catch below turns the error into a 400.
                if (data == null) data = pictureClient.GetUserPhoto("sip:nopic@domain.com");
                return new MemoryStream(data);
            }
            catch (Exception e)
            {
                // Every exception, including backend communication errors, becomes a 400 Bad
                // Request whose body is the exception message.
                throw new WebFaultException<string>(e.Message, System.Net.HttpStatusCode.BadRequest);
            }
            finally
            {
                // A faulted channel cannot be closed cleanly, so the factory is aborted in that
                // case. It is also aborted when the factory exists but no channel was created, and
                // nothing happens if the factory was never built.
                if (pictureClient != null && (pictureClient as ICommunicationObject).State != CommunicationState.Faulted)
                    factory.Close();
                else if (factory != null)
                    factory.Abort();

                stopWatch.Stop();
                log.DebugFormat("Get image took {0}", stopWatch.Elapsed.ToString());
            }
        }

        /// <summary>
        /// Follows the same flow as GetImage, but calls GetLargeUserPhoto for both the requested
        /// picture and the fallback picture.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "getlargeimage/{imageName}")]
        public Stream GetLargeImage(string imageName)
        {
            IPictureService pictureClient = null;
            ChannelFactory<IPictureService> factory = null;
            var stopWatch = Stopwatch.StartNew();
            try
            {
                var svcUrl = "net.tcp://" + ConfigurationManager.AppSettings["LiveDataPictureServer"] + "/livedatapicture";
                factory = new ChannelFactory<IPictureService>(new NetTcpBinding(), new EndpointAddress(new Uri(svcUrl), new SpnEndpointIdentity(string.Empty)));

                pictureClient = factory.CreateChannel();
                WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
                var data = pictureClient.GetLargeUserPhoto(imageName.DecodeFromBase64());
                if (data == null) data = pictureClient.GetLargeUserPhoto("sip:nopic@domain.com");
                return new MemoryStream(data);
            }
            catch (Exception e)
            {
                throw new WebFaultException<string>(e.Message, System.Net.HttpStatusCode.BadRequest);
            }
            finally
            {
                if (pictureClient != null && (pictureClient as ICommunicationObject).State != CommunicationState.Faulted)
                    factory.Close();
                else if (factory != null)
                    factory.Abort();

                stopWatch.Stop();
                log.DebugFormat("Get large image took {0}", stopWatch.Elapsed.ToString());
            }
        }
    }
}
