// Stands in for the Active Directory server: the domain and its users, read from the XML file the
// "ADDirectoryFile" appSetting names (relative to the program's folder). Each <user> element's
// attributes are the user's directory attributes (thumbnailPhoto in base64), besides password and enabled.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    internal class DirectoryUser
    {
        internal string Password;
        internal bool Enabled;
        internal Dictionary<string, object> Attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal string Get(string name) { object v; return Attributes.TryGetValue(name, out v) ? v as string : null; }
    }

    internal static class DirectoryData
    {
        internal static string DomainName { get { return Load().Root.Attribute("domain").Value; } }

        internal static List<DirectoryUser> Users
        {
            get
            {
                return Load().Root.Elements("user").Select(x =>
                {
                    DirectoryUser u = new DirectoryUser { Password = (string)x.Attribute("password"), Enabled = (bool?)x.Attribute("enabled") ?? true };
                    foreach (XAttribute a in x.Attributes().Where(a => a.Name != "password" && a.Name != "enabled"))
                        u.Attributes[a.Name.LocalName] = a.Name.LocalName.Equals("thumbnailPhoto", StringComparison.OrdinalIgnoreCase) ? (object)Convert.FromBase64String(a.Value) : a.Value;
                    return u;
                }).ToList();
            }
        }

        /// <summary>True when the name is the domain's DNS name or its first label (NetBIOS-style).</summary>
        internal static bool IsDomain(string name)
        {
            string domain = DomainName;
            return string.Equals(name, domain, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, domain.Split('.')[0], StringComparison.OrdinalIgnoreCase);
        }

        private static XDocument Load()
        {
            string file = ConfigurationManager.AppSettings["ADDirectoryFile"];
            return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
        }

        /// <summary>LDAP-style match: '*' is a wildcard; with unescape, \hh stands for that character.</summary>
        internal static bool Matches(object attributeValue, string pattern, bool unescape)
        {
            if (attributeValue == null) return false;
            if (pattern == "*") return true;
            string s = attributeValue as string;
            if (s == null) return false;
            string regex = string.Join(".*", pattern.Split('*').Select(part => Regex.Escape(unescape
                ? Regex.Replace(part, @"\\([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())
                : part)));
            return Regex.IsMatch(s, "^" + regex + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
