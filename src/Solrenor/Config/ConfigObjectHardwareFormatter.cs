/*
 * Combines the hardware revision and module strap strings into one line under a fixed caption; no
 * other object in data is read.
 */
using System;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    class ConfigObjectHardwareFormatter : ConfigObjectFormatter
    {
        /// <summary>
        /// Caption returned for every key by get_name and get_name_pattern.
        /// </summary>
        public String combinedNameFormat_;

        public ConfigObjectHardwareFormatter(String nameFormat, String combinedNameFormat)
            : base(nameFormat)
        {
            combinedNameFormat_ = combinedNameFormat;
        }

        public override string get_name(SnmpSet data, string key, PrintItem item)
        {
            return item.Name = combinedNameFormat_;
        }

        public override String get_name_pattern()
        {
            return combinedNameFormat_;
        }

        public override String describe(ObjectMetadata translation, SnmpSet data, String key, PrintItem item)
        {
            ObjectName name = new ObjectName(key);

            item.Valid = true;
            item.Processed = new String[] { "system.hardware.revision", "system.hardware.modstrap" };

            String rev = null;
            String strap = null;
            SnmpElement element;

            if (data.TryGetValueNP("system.hardware.revision", out element))
            {
                rev = element.String;
            }

            if (data.TryGetValueNP("system.hardware.modstrap", out element))
            {
                strap = element.String;
            }

            // When both are present they are joined around an m, so revision B and strap 3 give
            // Bm3; when only one is present it is shown alone.
            if (rev != null && strap != null)
            {
                return item.Value = String.Format("{0}m{1}", rev, strap);
            }
            else if (rev != null)
            {
                return item.Value = rev;
            }
            else if (strap != null)
            {
                return item.Value = strap;
            }

            // With neither object the item stays valid but is flagged to be ignored and carries a
            // null value.
            item.Ignore = true;
            return item.Value = null;
        }
    }
}
