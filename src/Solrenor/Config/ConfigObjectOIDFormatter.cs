/*
 * Turns a dotted OID string into an algorithm label, looking only at its ninth and tenth parts;
 * fewer than ten parts or a missing object gives the none label.
 */
using System;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    class ConfigObjectOIDFormatter : ConfigObjectFormatter
    {
        public ConfigObjectOIDFormatter(String nameFormat)
            : base(nameFormat)
        {
        }

        public override String describe(ObjectMetadata translation, SnmpSet data, String key, PrintItem item)
        {
            item.Valid = true;
            item.Processed = new String[] { key };

            String[] s = null;
            SnmpElement element;

            if (data.TryGetValueNP(key, out element) && element != null && element.IsValid)
            {
                s = element.String.Split('.');
            }

            // A ninth part of 1 selects the hash set, where 2 and 3 pick MD5 and SHA1; any other
            // ninth part selects ciphers, where 2 and 4 pick DES and AES. For example,
            // 0.0.0.0.0.0.0.0.1.3 gives SHA1; a leading dot would add an empty first part and
            // shift these positions.
            if ((s != null) && (s.Length >= 10))
            {
                if (s[8] == "1")
                {
                    switch (s[9])
                    {
                        case "2": return item.Value = F.S("hash.algorithm.md5", "MD5");
                        case "3": return item.Value = F.S("hash.algorithm.sha1", "SHA1");
                        default:  return item.Value = F.S("hash.algorithm.none", "None");
                    }
                }
                else
                {
                    switch (s[9])
                    {
                        case "2": return item.Value = F.S("crypto.algorithm.des", "DES");
                        case "4": return item.Value = F.S("hash.algorithm.aes", "AES");
                        default:  return item.Value = F.S("hash.algorithm.none", "None");
                    }
                }
            }

            return item.Value = F.S("hash.algorithm.none", "None");
        }
    }
}
