// Stands in for the WindowsPhone.Recipes push library (WindowsPhone.Recipes.Push.Messasges):
// it POSTs the notification to the channel URI over HTTP, as 022's MPNHelper does, and reports
// the outcome through the callbacks.
using System;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace WindowsPhone.Recipes.Push.Messasges
{
    // The outcome is which callback receives it; 006 reads no member of it.
    public class MessageSendResult
    {
    }

    public abstract class PushNotificationMessage
    {
        protected abstract byte[] Payload { get; }
        protected abstract void SetHeaders(HttpWebRequest request);

        public void SendAsync(Uri uri, Action<MessageSendResult> messageSent, Action<MessageSendResult> messageError)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Method = "POST";
                    SetHeaders(request);
                    byte[] payload = Payload;
                    request.ContentLength = payload.Length;
                    using (var stream = request.GetRequestStream())
                        stream.Write(payload, 0, payload.Length);
                    request.GetResponse().Close();
                }
                catch (Exception)
                {
                    messageError(new MessageSendResult());
                    return;
                }
                messageSent(new MessageSendResult());
            });
        }
    }

    public class ToastPushNotificationMessage : PushNotificationMessage
    {
        public string Title { get; set; }
        public string SubTitle { get; set; }

        protected override byte[] Payload
        {
            get
            {
                return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<wp:Notification xmlns:wp=\"WPNotification\"><wp:Toast>" +
                    "<wp:Text1>" + SecurityElement.Escape(Title) + "</wp:Text1>" +
                    "<wp:Text2>" + SecurityElement.Escape(SubTitle) + "</wp:Text2>" +
                    "</wp:Toast></wp:Notification>");
            }
        }

        protected override void SetHeaders(HttpWebRequest request)
        {
            request.ContentType = "text/xml";
            request.Headers.Add("X-WindowsPhone-Target", "toast");
            request.Headers.Add("X-NotificationClass", "2");
        }
    }

    public class RawPushNotificationMessage : PushNotificationMessage
    {
        public byte[] RawData { get; set; }

        protected override byte[] Payload { get { return RawData; } }

        protected override void SetHeaders(HttpWebRequest request)
        {
            request.Headers.Add("X-NotificationClass", "3");
        }
    }
}
