/*
 * Shows a 32-bit version object as text through NewVersionBreakdown.uint32_to_version; the item is
 * valid only when the key is found in data, otherwise its value is empty.
 */
using System;
using Comms;
using Snmp;
using Solrenor.Config;

namespace Solrenor.Config
{
    class ConfigObjectHexVersionFormatter : ConfigObjectFormatter
    {
        public ConfigObjectHexVersionFormatter(string nameFormat)
            : base(nameFormat)
        {
        }

        public override String describe(ObjectMetadata translation, SnmpSet data, String key, PrintItem item)
        {
            item.Valid = false;
            item.Processed = new String[] { key };
            SnmpElement element;

            if (data.TryGetValueNP(key, out element))
            {
                item.Valid = true;
                return item.Value = ClockConnectionInfo.NewVersionBreakdown.uint32_to_version(element.UInt32);
            }

            return item.Value = "";
        }
    }
}
