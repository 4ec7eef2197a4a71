using System.Configuration;
using System.Reflection;
using Xunit;

// The tests start services on fixed loopback ports and change process-wide settings: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Mono builds a new read-only AppSettings collection on each read: the tests set values in the
    /// configuration it reads them from.
    /// </summary>
    static class AppSettings
    {
        static KeyValueConfigurationCollection Settings
        {
            get
            {
                var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                return ((Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system)).AppSettings.Settings;
            }
        }

        public static string Get(string key)
        {
            var setting = Settings[key];
            return setting == null ? null : setting.Value;
        }

        /// <summary>Sets a value; null removes it.</summary>
        public static void Set(string key, string value)
        {
            var settings = Settings;
            settings.Remove(key);
            if (value != null) settings.Add(key, value);
        }
    }
}
