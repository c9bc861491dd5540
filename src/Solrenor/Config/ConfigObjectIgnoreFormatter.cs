/*
 * Marks an object as handled and ignored: it is claimed in item.Processed, flagged valid and given
 * a null value, whatever data holds.
 */
using System;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    class ConfigObjectIgnoreFormatter : ConfigObjectFormatter
    {
        public ConfigObjectIgnoreFormatter(String format)
            : base(format)
        {
        }

        public override String describe(ObjectMetadata translation, SnmpSet data, String key, PrintItem item)
        {
            item.Processed = new String[] { key };
            item.Valid = true;
            item.Ignore = true;
            return item.Value = null;
        }
    }
}
