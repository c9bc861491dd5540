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
                int vv = k.Int32;
                if (vv == 0 )
                {
                    return item.Value = F.S("config_translator.ntp_rate_off", "Off");
                }

                double vo = vv;
                string ud = F.S("config_translator.unit.second", "second");
                if (vv > (60 * 60 * 24))
                {
                    vo /= (60 * 60 * 24);
                    ud = F.S("config_translator.unit.day", "day");
                }
                else if (vv > (60 * 60))
                {
                    vo /= (60 * 60);
                    ud = F.S("config_translator.unit.hour", "hour");
                }
                else if (vv > 60)
                {
                    vo /= 60;
                    ud = F.S("config_translator.unit.minute", "minute");
                }

                bool plural = CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "en";

                if (vo == Math.Floor(vo))
                {
                    return item.Value = string.Format("{0} {1}{2}", (int)vo, ud, (plural && vo > 1.0f) ? "s" : "");
                }
                else
                {
                    return item.Value = string.Format("{0:F} {1}{2}", vo, ud, (plural && vo > 1.0f) ? "s" : "");
                }
            }

            item.Valid = false;
            return item.Value = "";
        }
    }
}
