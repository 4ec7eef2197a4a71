/*
 * Turns phone numbers into a normalized form using regex pattern-to-translation rules taken from
 * location profile provisioning data. ParseLocationProfileInfo must run first to load rules. Until
 * it does, GetNormalizedNumber returns its input unchanged.
 */
using Microsoft.Rtc.Collaboration.Presence;
using System;
using System.Collections.Generic;

namespace DRANOTRA.Kernel.Chat.Impl
{
    internal class NormalizationHelper
    {
        private System.Text.RegularExpressions.Regex regex;

        private Dictionary<string, string> rules = new Dictionary<string,string>();

        /// <summary>
        /// Rules accumulate across calls; a repeated pattern keeps the translation read first,
        /// as the first matching rule is the one applied.
        /// </summary>
        public void ParseLocationProfileInfo(ProvisioningData data)
        {
            if (data == null)
                return;

            // A profile without location configuration adds nothing, and earlier rules stay in
            // place.
            if (data.LocationProfileConfiguration != null)
            {
                foreach (NormalizationRule locationProfileConfigurationNormalizationRule in data.LocationProfileConfiguration.NormalizationRules)
                {
                    if (!rules.ContainsKey(locationProfileConfigurationNormalizationRule.Pattern))
                        rules.Add(locationProfileConfigurationNormalizationRule.Pattern, locationProfileConfigurationNormalizationRule.Translation);
                }
            }
        }

        public string GetNormalizedNumber(string number)
        {
            // Rules are tried in dictionary enumeration order, and the first pattern that matches
            // decides the result.
            foreach (KeyValuePair<string, string> kv in rules)
            {
                regex = new System.Text.RegularExpressions.Regex(kv.Key);
                if (regex.IsMatch(number))
                {
                    // Every match in the number is replaced, and the translation may refer to
                    // groups. For example, pattern ^(\d{4})$ with translation +4512$1 turns 1234
                    // into +45121234.
                    return System.Text.RegularExpressions.Regex.Replace(number, kv.Key, kv.Value);
                }
            }

            // The number is returned unchanged when there are no rules or none match.
            return number;
        }
    }
}
