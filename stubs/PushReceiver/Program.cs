// Stands in for the phone vendor's push notification server: listens on this machine and prints
// each notification it is sent. A device's channel URI points at it, e.g. http://localhost:8109/phoneA
using System;
using System.IO;
using System.Net;

namespace PushReceiver
{
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8109/");
            listener.Start();
            Console.WriteLine("Listening on " + string.Join(" ", listener.Prefixes));
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    body = reader.ReadToEnd();
                Console.WriteLine("{0:s} {1} X-WindowsPhone-Target: {2} X-NotificationClass: {3} Content-Type: {4}\n{5}",
                    DateTime.Now, request.Url.AbsolutePath, request.Headers["X-WindowsPhone-Target"],
                    request.Headers["X-NotificationClass"], request.ContentType, body);
                context.Response.Headers.Add("X-NotificationStatus", "Received");
                context.Response.Headers.Add("X-SubscriptionStatus", "Active");
                context.Response.Headers.Add("X-DeviceConnectionStatus", "Connected");
                context.Response.Close();
            }
        }
    }
}
