/*
 * Sends push notifications to a device channel: either a toast carrying a Toast's title and
 * subtitle, or a raw notification whose payload is a string encoded as UTF-8. Each method builds a
 * message object, then starts an asynchronous send to the channel URI, passing one callback for
 * success and one for error, each receiving a MessageSendResult. No state is kept between calls.
 */
using System;
using DRANOTRA.Kernel.MPN.Utility;
using System.Text;
using WindowsPhone.Recipes.Push.Messasges;

namespace DRANOTRA.FrontEnd.MPN.Service
{
    public class MPNService : IMPNService
    {
        public void SendPush(Toast toast)
        {
            ToastPushNotificationMessage toastMessage = new ToastPushNotificationMessage()
                                                            {
                                                                Title = toast.Title,
                                                                SubTitle = toast.SubTitle
                                                            };

            // Parsing with UriKind.Absolute throws before any send if ChannelUri is null, relative
            // or malformed.
            toastMessage.SendAsync(new Uri(toast.ChannelUri,UriKind.Absolute),
                                   sent =>
                                       {
                                           MessageSendResult msSent = sent;
                                       }, error =>
                                              {
                                                  MessageSendResult msError = error;
                                              });
        }

        public void SendRawNotification(string channelUri, string type)
        {
            // The type string becomes the raw payload byte for byte, so "new" yields three bytes.
            byte[] notificationPayload = new UTF8Encoding().GetBytes(type); 
            RawPushNotificationMessage rawPushNotificationMessage = new RawPushNotificationMessage()
                                                            {
                                                                RawData = notificationPayload
                                                            };

            // Same absolute-URI requirement as the toast send: a bad channelUri throws here.
            rawPushNotificationMessage.SendAsync(new Uri(channelUri, UriKind.Absolute), sent=>
                                       {
                                           MessageSendResult msSent = sent;
                                       }, error =>
                                              {
                                                  MessageSendResult msError = error;
                                              });  
        }        
    }
}
