using System;

using Solrenor.Comms;
using ExtensionMethods;
using System.Globalization;

namespace Solrenor.Config
{
    /// <summary>
    /// An instructions for obtaining a human readable representation of a property.
    /// Full name associated with a namePattern_ is populated in item.Name
    /// Human readable value in item.Value
    /// Processed list containing the property used to derived the result in item.Processed
    /// </summary>
    internal class ConfigObjectNTPRateFormatter : ConfigObjectFormatter
    {
        public ConfigObjectNTPRateFormatter(string nameFormat)
            : base(nameFormat, null, null)
        {
        }

        /// <summary>
        /// Obtain a human readable description of key's value.
        /// </summary>
        /// <param name="data">Data object</param>
        /// <param name="key">Property name to describe</param>
        /// <returns></returns>
        public override string describe(ObjectMetadata translation, Snmp.SnmpSet data, string key, PrintItem item)
        {
            item.Processed = new string[] { key };

            Snmp.SnmpElement k;
            if (data.TryGetValue(key, out k))
            {
                item.Valid = true;
                int seconds = k.Int32;
                // A rate of zero is shown as Off rather than as 0 seconds.
                if (seconds == 0 )
                {
                    return item.Value = F.S("config_translator.ntp_rate_off", "Off");
                }

                double value = seconds;
                string unit = F.S("config_translator.unit.second", "second");
                // Thresholds are strict, so exactly 86400 shows as 24 hours, 3600 as 60 minutes
                // and 60 as 60 seconds; negative values stay in seconds.
                if (seconds > (60 * 60 * 24))
                {
                    value /= (60 * 60 * 24);
                    unit = F.S("config_translator.unit.day", "day");
                }
                else if (seconds > (60 * 60))
                {
                    value /= (60 * 60);
                    unit = F.S("config_translator.unit.hour", "hour");
                }
                else if (seconds > 60)
                {
                    value /= 60;
                    unit = F.S("config_translator.unit.minute", "minute");
                }

                // Only English adds a plural s; other languages always get the bare unit.
                bool plural = CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "en";

                // Whole values print as integers; others use two decimals, so 5400 gives 1.5
                // hours, shown as "1.50 hours".
                if (value == Math.Floor(value))
                {
                    return item.Value = string.Format("{0} {1}{2}", (int)value, unit, (plural && value > 1.0f) ? "s" : "");
                }
                else
                {
                    return item.Value = string.Format("{0:F} {1}{2}", value, unit, (plural && value > 1.0f) ? "s" : "");
                }
            }

            // A missing key gives an invalid item with an empty value.
            item.Valid = false;
            return item.Value = "";
        }
    }
}
