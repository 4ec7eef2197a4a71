/*
 * Turns a Base64 credential string, passed in directly or read from the Authorization header of
 * the current WCF web request, into colon-separated fields. The core Decode(string) decodes and
 * splits. Every other overload calls it and then assigns the pieces to out parameters for one of
 * three layouts: domain, user and password; the same plus device type, device id and an optional
 * version; or the same plus a ticket. Malformed input is reported as ArgumentException with
 * parameter name "credentials".
 */
namespace DRANOTRA.FrontEnd.Service.Helpers
{
    #region Using Directives
    using System;
    using System.Linq;
    using System.Net;
    using System.ServiceModel.Web;
    using System.Diagnostics;
    using DRANOTRA.Common.Configuration.DataContracts;
    #endregion

    public static class AuthenticationHelper
    {
        /// <summary>
        /// Each decoded byte becomes one char with the same code, so bytes above 127 become Latin-1
        /// characters, not UTF-8 sequences. Split keeps empty fields, so "a::b" gives three parts
        /// with an empty middle one.
        /// </summary>
        public static string[] Decode(string credentials)
        {
            byte[] decoded;
            // Any decoding failure, including the null that a missing header produces, is rethrown
            // as ArgumentException, so callers handle one exception type.
            try
            {
                decoded = Convert.FromBase64String(credentials);
            }
            catch
            {
                throw new ArgumentException("Invalid credentials", "credentials");
            }

            string decodedCredentials = new string(decoded.Select((b) => (char)b).ToArray());
            string[] splittedCredentials = decodedCredentials.Split(new[] { ':' });

            return splittedCredentials;
        }

        /// <summary>
        /// Reads the raw header value with no prefix stripped; the whole value must be Base64.
        /// </summary>
        public static string[] Decode(this WebOperationContext context)
        {
            return Decode(context.IncomingRequest.Headers[HttpRequestHeader.Authorization]);
        }

        public static void Decode(string credentials, out string domain, out string userName, out string password)
        {
            // Get the array of strings
            var decodedCredentials = Decode(credentials);

            // Assume / Assert
            Debug.Assert(decodedCredentials.Length >= 3);

            // Debug.Assert only fires in debug builds; this check is what rejects short input in
            // release builds.
            if (decodedCredentials.Length < 3) // Must be (domain, userId, password); the password may hold colons
                throw new ArgumentException("Invalid credentials", "credentials");

            domain = decodedCredentials[0];
            userName = decodedCredentials[1];
            // Everything from index 2 on is joined again with ':', so "corp:alice:pa:ss" gives the
            // password "pa:ss".
            password = string.Join(":", decodedCredentials, 2, decodedCredentials.Length - 2);
        }

        public static void Decode(this WebOperationContext context, out string domain, out string userName, out string password)
        {
            Decode(context.IncomingRequest.Headers[HttpRequestHeader.Authorization], out domain, out userName, out password);
        }
        public static void Decode(string credentials, out string domain, out string userName, out string password, out DeviceType deviceType, out string deviceUniqueId, out string deviceVersion)
        {
            // Get the array of strings
            var decodedCredentials = Decode(credentials);

            // Assume / Assert
            Debug.Assert(decodedCredentials.Length >= 5);

            if (decodedCredentials.Length < 5) // Must be (domain, userId, password, deviceType, deviceId[, version])
                throw new ArgumentException("Invalid credentials", "credentials");

            // The password may hold colons: it ends before the last device type name ahead of the device id.
            var deviceTypeIndex = Math.Max(3, Array.FindLastIndex(decodedCredentials, decodedCredentials.Length - 2, p => Enum.IsDefined(typeof(DeviceType), p)));

            // The backward search starts at the second-to-last field and finds the last DeviceType
            // name, so colons inside the password are kept. If no field matches, Math.Max falls
            // back to index 3. For example, "d:u:p1:p2:T:id", with T a DeviceType name, has six
            // fields; the search starts at index 4, finds T there and gives the password "p1:p2"
            // and the id "id".
            domain = decodedCredentials[0];
            userName = decodedCredentials[1];
            password = string.Join(":", decodedCredentials, 2, deviceTypeIndex - 2);
            deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), decodedCredentials[deviceTypeIndex]);
            deviceUniqueId = decodedCredentials[deviceTypeIndex + 1];

            // A version is taken only when exactly one field follows the device id; with none or
            // several, the fixed text "old version" is returned. In "d:u:p:T:id:2" the type is at
            // index 3 and 6 == 3+3, so the version is "2".
            if (decodedCredentials.Length == deviceTypeIndex + 3)
                deviceVersion = decodedCredentials[deviceTypeIndex + 2];
            else
                deviceVersion = "old version";
        }

        public static void Decode(this WebOperationContext context, out string domain, out string userName, out string password, out DeviceType deviceType, out string deviceUniqueId, out string deviceVersion)
        {
            Decode(context.IncomingRequest.Headers[HttpRequestHeader.Authorization], out domain, out userName, out password, out deviceType, out deviceUniqueId, out deviceVersion);
        }

        public static void Decode(string credentials, out string domain, out string userName, out string password, out string ticketId)
        {
            // Get the array of strings
            var decodedCredentials = Decode(credentials);

            // Assume / Assert
            Debug.Assert(decodedCredentials.Length >= 4);

            if (decodedCredentials.Length < 4) // the password may hold colons; the ticket is the last part
                throw new ArgumentException("Invalid credentials", "credentials");

            domain = decodedCredentials[0];
            userName = decodedCredentials[1];
            // The count Length-3 takes every field between the user name and the last field, so
            // "d:u:p:q:t" gives the password "p:q" and the ticket "t".
            password = string.Join(":", decodedCredentials, 2, decodedCredentials.Length - 3);
            ticketId = decodedCredentials[decodedCredentials.Length - 1];
        }

        public static void Decode(this WebOperationContext context, out string domain, out string userName, out string password, out string ticketId)
        {
            Decode(context.IncomingRequest.Headers[HttpRequestHeader.Authorization], out domain, out userName, out password, out ticketId);
        }
    }
}
