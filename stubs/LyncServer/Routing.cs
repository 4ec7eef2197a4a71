// Stand-in for the routing category schema classes of Microsoft's Lync SDK
// (Microsoft.Rtc.Sdk.Categories.Routing) that the chat service's call-forwarding code (013 CF/)
// fills and serializes with XmlSerializer into the "routing" presence category it publishes.
using System.Xml.Serialization;

namespace Microsoft.Rtc.Sdk.Categories
{
    /// <summary>Root element names of the category documents below.</summary>
    public static class CategoryNames
    {
        public const string Routing = "routing";
    }
}

namespace Microsoft.Rtc.Sdk.Categories.Routing
{
    [XmlRoot(CategoryNames.Routing)]
    public class routingtype
    {
        public preambletype preamble;
    }

    public class preambletype
    {
        [XmlElement("flags", typeof(flagstype))]
        [XmlElement("wait", typeof(waittype))]
        [XmlElement("list", typeof(listtype))]
        public object[] Items;
    }

    /// <summary>The values are written as one space-separated attribute.</summary>
    public class flagstype
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string[] value;
    }

    public class waittype
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string seconds;
    }

    public class listtype
    {
        [XmlAttribute] public string name;
        [XmlElement("target")] public targettype[] target;
    }

    public class targettype
    {
        [XmlAttribute] public string uri;
    }
}
