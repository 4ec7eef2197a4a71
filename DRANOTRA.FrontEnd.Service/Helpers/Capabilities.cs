/*
 * Reads three appSettings values once, when the class is first used, and exposes them as static
 * read-only fields: the supported device types, the supported service capabilities and whether
 * device credentials may be kept.
 */
using DRANOTRA.Common.Configuration.DataContracts;
using System;
using System.Configuration;
using System.Linq;

namespace DRANOTRA.FrontEnd.Service.Helpers
{
    public static class Capabilities
    {
        /// <summary>
        /// This field is set during type initialization. A missing setting makes Split fail on
        /// null, and an unknown name makes Enum.Parse throw; either error surfaces as a
        /// TypeInitializationException the first time the class is used.
        /// </summary>
        public static readonly DeviceType[] SupportedDevices = DeviceTypesFromConfig();

        private static DeviceType[] DeviceTypesFromConfig()
        {
            var devices = ConfigurationManager.AppSettings["DeviceTypes"];
            // The setting holds comma-separated, case-sensitive member names. Empty entries are
            // dropped, so "A,,B" yields two values.
            var deviceTypeStrings = devices.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            return deviceTypeStrings.Select(dt => (DeviceType)Enum.Parse(typeof(DeviceType), dt)).ToArray();
        }

        public static readonly ServiceCapability[] SupportedServiceCapabilities = ReadCapabilitiesFromConfig();

        private static ServiceCapability[] ReadCapabilitiesFromConfig()
        {
            var capabilities = ConfigurationManager.AppSettings["ServiceCapabilities"];
            var capabilityStrings = capabilities.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            return capabilityStrings.Select(sc => (ServiceCapability)Enum.Parse(typeof(ServiceCapability), sc)).ToArray();
        }

        public static readonly bool AllowDeviceCredentialsPersistence = ReadPersistenceFromConfig();

        private static bool ReadPersistenceFromConfig()
        {
            // Boolean.Parse accepts "true" or "false" in any case. Any other text, or a missing
            // key, throws.
            return Boolean.Parse(ConfigurationManager.AppSettings["AllowDeviceCredentialsPersistence"]);
        }
    }
}
