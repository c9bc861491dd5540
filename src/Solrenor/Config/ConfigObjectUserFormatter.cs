/*
 * Shows a group setting by the group's name. The key's integer value is a zero-based index, so 0
 * looks up group.name.1. If either lookup fails or is invalid, the value is a not-found message
 * naming the key.
 */
using System;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    class ConfigObjectUserFormatter : ConfigObjectFormatter
    {
        public ConfigObjectUserFormatter(String nameFormat)
            : base(nameFormat)
        {
        }

        public override String describe(ObjectMetadata translation, SnmpSet data, String key, PrintItem item)
        {
            item.Valid = true;

            String value = null;
            item.Processed = new String[] { key };
            SnmpElement element;

            String nameTemplate = "group.name.";

            if (data.TryGetValueNP(key, out element) && element.IsValid)
            {
                nameTemplate += (element.Int32 + 1).ToString();

                if (data.TryGetValueNP(nameTemplate, out element) && element.IsValid)
                {
                    value = element.String;
                }
            }

            if (value != null)
            {
                return item.Value = value;
            }

            return item.Value = F.S("config_translator.name_key_not_found.format", "** Key {key} not found.").FormatWith(
                new { key = key });
        }
    }
}
