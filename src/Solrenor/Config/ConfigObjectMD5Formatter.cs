/*
 * Shows a byte-array object as text when its bytes decode as printable UTF-8, and as
 * dash-separated hex otherwise; an absent or empty object yields the no-value text.
 */
using System;
using System.Text;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    class ConfigObjectMD5Formatter : ConfigObjectFormatter
    {
        public ConfigObjectMD5Formatter(String nameFormat, String linkedObjects)
            : base(nameFormat, linkedObjects)
        {
        }

        public override String describe(ObjectMetadata translation, SnmpSet data, String key, PrintItem item)
        {
            item.Valid = true;
            item.Processed = new String[] { key };

            Byte[] md5 = null;
            SnmpElement element;

            if (data.TryGetValueNP(key, out element) && element != null && element.IsValid)
            {
                md5 = element.ByteArray;
            }

            if (md5 != null && md5.Length != 0)
            {
                // A single control character, or a U+FFFD left by an undecodable byte, switches
                // the whole value to hex, so bytes 01 AB give 01-AB.
                char[] chars = new UTF8Encoding().GetChars(md5);
                foreach (char i in chars)
                {
                    if (Char.IsControl(i) || i == '\uFFFD') // a control, or a byte that is not UTF-8
                        return item.Value = BitConverter.ToString(md5);
                }

                return item.Value = new String(chars);
            }

            // With no usable bytes the item is invalid and also claims the linked objects, each
            // named by setting NameOnly on the parsed key.
            item.Valid = false;

            if (linkedObjects_ != null)
            {
                ObjectName name = new ObjectName(key);
                item.Processed = new String[1 + linkedObjects_.Length];
                item.Processed[0] = key;

                for (int i = 0; i < linkedObjects_.Length; i++)
                {
                    name.NameOnly = linkedObjects_[i];
                    item.Processed[i + 1] = name.Full;
                }
            }

            return item.Value = F.S("config_translator.value.no_value", "No Value");
        }
    }
}
