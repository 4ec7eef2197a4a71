/*
 * Checks the arguments, starts a typed GetJson fetch of a ServiceProfile with or without Basic
 * credentials, then blocks on a ManualResetEvent until the success or error callback signals it.
 * It returns 2 on a wrong argument count, 1 after an error and 0 after printing the profile as
 * JSON.
 */
using System;
using System.Threading;
using DRANOTRA.Common.Configuration.DataContracts;
using SomeKit.Serialization;
using SomeKit.TypeSafe;
using SomeKit.TypeSafe.BasicAuthentication;

namespace SomeKit.Example
{
    /// <summary>
    /// Fetches a service profile through SomeKit's typed GetJson and prints it as JSON.
    /// Usage: SomeKit.Example.exe URL [userName password]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("Usage: SomeKit.Example.exe URL [userName password]");
                return 2;
            }

            var uri = new Uri(args[0]);
            var done = new ManualResetEvent(false);
            // The error callback sets this to 1 before calling Set, so the value read after
            // WaitOne reflects a failed fetch.
            int exitCode = 0;
            Action<ServiceProfile> handler = profile =>
            {
                Console.WriteLine(profile.SerializeJson());
                done.Set();
            };
            Action<Exception> errorHandler = error =>
            {
                Console.Error.WriteLine(error.Message);
                exitCode = 1;
                done.Set();
            };

            if (args.Length == 3)
                uri.GetJson(args[1], args[2], handler, errorHandler);
            else
                uri.GetJson(handler, errorHandler);

            // This blocks until one of the two callbacks calls Set, since GetJson reports its
            // result only through them.
            done.WaitOne();
            return exitCode;
        }
    }
}
