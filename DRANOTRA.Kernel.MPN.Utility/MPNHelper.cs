/*
 * Builds notification messages and posts them over HTTP to the channel URI that each extension
 * method is called on. Each public Send overload formats its text, then passes it to the string
 * SendPayLoad together with a callback that sets headers. That overload UTF-8 encodes the text and
 * hands the bytes to the byte overload, which creates the POST request, runs the callback, writes
 * the body and reads the response.
 */
using System;
using System.Net;
using System.IO;
using System.Security;
using System.Text;

namespace DRANOTRA.Kernel.MPN.Utility
{
    public static class MPNHelper
    {
        /// <summary>
        /// Escapes the title and inserts it into the tile XML, e.g. Count 5 and Title "A&amp;B"
        /// give &lt;wp:Count&gt;5&lt;/wp:Count&gt; and
        /// &lt;wp:Title&gt;A&amp;amp;B&lt;/wp:Title&gt;.
        /// </summary>
        public static void Send(this Uri channelUri, Tile tile)
        {
            string rawMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<wp:Notification xmlns:wp=\"WPNotification\">" +
                        "<wp:Tile>" +
                        "<wp:BackgroundImage></wp:BackgroundImage>" +
                        "<wp:Count>" + tile.Count.ToString() + "</wp:Count>"
                        + "<wp:Title>" + SecurityElement.Escape(tile.Title) +
                        "</wp:Title>" +
                        "</wp:Tile> " +
                    "</wp:Notification>";

            // The callback sets the content type and the target and class headers before any body
            // is written.
            channelUri.SendPayLoad(rawMessage, req =>
            {
                req.ContentType = "text/xml";
                req.Headers.Add("X-WindowsPhone-Target", "token");
                req.Headers.Add("X-NotificationClass", "1");
            });
        }

        /// <summary>
        /// Title and SubTitle are escaped so that characters such as &lt; or &amp; cannot break the
        /// XML.
        /// </summary>
        public static void Send(this Uri channelUri, Toast toast)
        {
            string rawMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<wp:Notification xmlns:wp=\"WPNotification\">" +
                        "<wp:Toast>" +
                        "<wp:Text1>" + SecurityElement.Escape(toast.Title) + "</wp:Text1>" +
                        "<wp:Text2>" + SecurityElement.Escape(toast.SubTitle) + "</wp:Text2>" +
                        "</wp:Toast>" +
                    "</wp:Notification>";

            channelUri.SendPayLoad(rawMessage, req =>
            {
                req.ContentType = "text/xml";
                req.Headers.Add("X-WindowsPhone-Target", "toast");
                req.Headers.Add("X-NotificationClass", "2");
            });
        }

        /// <summary>
        /// Sends the caller's string as it is and sets only the class header, with no content type.
        /// </summary>
        public static void Send(this Uri channelUri, string raw)
        {
            channelUri.SendPayLoad(raw, req =>
            {
                req.Headers.Add("X-NotificationClass", "3");
            });
        }

        /// <summary>
        /// Encoding first lets the byte overload set ContentLength to the byte count, which is
        /// larger than the character count for non-ASCII text.
        /// </summary>
        static void SendPayLoad(this Uri channelUri, string payload, Action<HttpWebRequest> requestHandler = null)
        {
            channelUri.SendPayLoad(Encoding.UTF8.GetBytes(payload), requestHandler);
        }

        /// <summary>
        /// Errors thrown by GetRequestStream or GetResponse reach the caller, because nothing here
        /// catches them.
        /// </summary>
        static void SendPayLoad(this Uri channelUri, byte[] payload, Action<HttpWebRequest> requestHandler = null)
        {
            string endPoint = channelUri.ToString();
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(endPoint);

            // HTTP POST
            httpWebRequest.Method = "POST";

            // The callback runs before GetRequestStream, because headers cannot be changed once
            // the request stream is open.
            if (requestHandler != null)
                requestHandler(httpWebRequest);

            byte[] notificationMessage = payload;

            httpWebRequest.ContentLength = notificationMessage.Length;

            using (var requestStream = httpWebRequest.GetRequestStream())
            {
                // Send the notification payload.
                requestStream.Write(notificationMessage, 0, notificationMessage.Length);
            }

            // Get the response for the request
            using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                // This is where you will get information about the request and then want to store it for later diagncostics if need be.
                string notificationStatus = response.Headers["X-NotificationStatus"];
                string subscriptionStatus = response.Headers["X-SubscriptionStatus"];
                string deviceConnectionStatus = response.Headers["X-DeviceConnectionStatus"];
            }
        }
    }
}
