using System;
using System.Text;
using System.Linq;

using Solrenor.Comms;

namespace Solrenor.Config
{
    /// <summary>
    /// An instructions for obtaining a human readable representation of a property.
    /// Full name associated with a namePattern_ is populated in item.Name
    /// Human readable value in item.Value
    /// Processed list containing the property used to derived the result in item.Processed
    /// </summary>
    internal class ConfigObjectLicensesFormatter : ConfigObjectFormatter
    {
        public string combinedNameFormat_;

        public ConfigObjectLicensesFormatter(string nameFormat, string combinedNameFormat)
            : base(nameFormat, null, null)
        {
            combinedNameFormat_ = combinedNameFormat;
        }

        public override string get_name(Snmp.SnmpSet data, string key, PrintItem item)
        {
            return item.Name = combinedNameFormat_;
        }

        public override string get_name_pattern()
        {
            return combinedNameFormat_;
        }

        /// <summary>
        /// Obtain a human readable description of key's value.
        /// </summary>
        /// <param name="data">Data object</param>
        /// <param name="key">Property name to describe</param>
        /// <returns></returns>
        public override string describe(ObjectMetadata translation, Snmp.SnmpSet data, string key, PrintItem item)
        {
            item.Valid = true;
            // These keys are both the processed list and the loop order, so this order is the
            // order licences are listed in.
            item.Processed = new string[] {
                "system.licenses.ptp",
                "system.licenses.ntp",
                "system.licenses.advanced_config",
                "system.licenses.block_insecure",
                "system.licenses.soft_prp"
            };

            Snmp.SnmpElement k;
            StringBuilder vb = new StringBuilder();
            // Today as whole days since the Unix epoch in UTC; the fraction of the current day is
            // dropped.
            uint td = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalDays;
            foreach (var v in item.Processed)
            {
                if (data.TryGetValueNP(v, out k))
                {
                    uint ok = k.UInt32;
                    // Each value is read as a day count like td and is active only if later than
                    // today, so td 19000 omits 19000 and lists 19001; values of Int32.MaxValue or
                    // more are also listed.
                    if (ok > td || ok >= Int32.MaxValue)
                    {
                        // license isn't expired. append.
                        if (vb.Length > 0)
                        {
                            vb.Append(", ");
                        }
                        // The display name comes from the last dotted segment of the key.
                        switch (v.Split('.').Last())
                        {
                            case "ptp": vb.Append(F.S("license_type.ptp", "PTP")); break;
                            case "ntp": vb.Append(F.S("license_type.ntp", "NTP")); break;
                            case "advanced_config": vb.Append(F.S("license_type.advanced_config", "Advanced Config")); break;
                            case "block_insecure": vb.Append(F.S("license_type.block_insecure", "Block Insecure")); break;
                            case "soft_prp": vb.Append(F.S("license_type.soft_prp", "Soft PRP")); break;
                        }
                    }
                }
            }
            // No present, active licences gives an empty string, still marked valid.
            return item.Value = vb.ToString();
        }
    }
}
