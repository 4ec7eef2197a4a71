// Stand-in for the SIP signaling types of Microsoft's UCMA API (Microsoft.Rtc.Signaling,
// Microsoft.Rtc.Sip, Microsoft.Rtc.Collaboration.Sip) that the chat service (013) uses: addresses,
// the failures a Lync server reports, and decline options. Only what 013 calls.
using System;

namespace Microsoft.Rtc.Signaling
{
    /// <summary>A sip: or tel: address; two addresses are equal when their URIs match, ignoring case.</summary>
    public class RealTimeAddress
    {
        public RealTimeAddress(string uri)
        {
            bool sip = uri != null && uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase);
            bool tel = uri != null && uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase);
            if (!(sip && uri.IndexOf('@') > 4 || tel && uri.Length > 4) || uri.IndexOfAny(new[] { ' ', '\t', '<', '>' }) >= 0)
                throw new ArgumentException("Not a valid sip: or tel: address: " + uri, "uri");
            Uri = uri;
        }

        public string Uri { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as RealTimeAddress;
            return other != null && string.Equals(Uri, other.Uri, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode() { return Uri.ToLowerInvariant().GetHashCode(); }

        public override string ToString() { return Uri; }
    }

    public class RealTimeException : Exception
    {
        public RealTimeException(string message) : base(message) { }
    }

    /// <summary>The far end or the server answered with a SIP failure code.</summary>
    public class FailureResponseException : RealTimeException
    {
        public FailureResponseException(int responseCode, string message) : base(message)
        {
            ResponseData = new Microsoft.Rtc.Collaboration.Sip.SipResponseData(responseCode);
        }

        public Microsoft.Rtc.Collaboration.Sip.SipResponseData ResponseData { get; private set; }
    }

    public class OperationFailureException : RealTimeException
    {
        public OperationFailureException(string message) : base(message) { }
    }

    public class ProvisioningFailureException : RealTimeException
    {
        public ProvisioningFailureException(string message) : base(message) { }
    }

    public class ConnectionFailureException : RealTimeException
    {
        public ConnectionFailureException(string message) : base(message) { }
    }

    /// <summary>The SIP side of an endpoint.</summary>
    public class SipEndpoint
    {
        public bool IsEndpointThrottled { get; set; }
    }
}

namespace Microsoft.Rtc.Collaboration.Sip
{
    public class SipResponseData
    {
        internal SipResponseData(int responseCode) { ResponseCode = responseCode; }

        public int ResponseCode { get; private set; }
    }
}

namespace Microsoft.Rtc.Sip
{
    /// <summary>How an incoming call is declined: the SIP response code the caller receives.</summary>
    public class CallDeclineOptions
    {
        public CallDeclineOptions(int responseCode) { ResponseCode = responseCode; }

        public int ResponseCode { get; private set; }
    }
}
