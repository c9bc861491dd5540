/*
 * Maps an SNMP integer to a label from a fixed table built in the constructor, and flags labels
 * listed in `invalid_` the same way the base formatter flags text values. Keys absent from the
 * data fall back to the base `describe`, which reports them as not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Solrenor.Comms;

using ExtensionMethods;

namespace Solrenor.Config
{
    /// <summary>
    /// An instructions for obtaining a human readable representation of a property.
    /// Full name associated with a namePattern_ is populated in item.Name
    /// Human readable value in item.Value
    /// Processed list containing the property used to derived the result in item.Processed
    /// </summary>
    internal class ConfigObjectEnumFormatter : ConfigObjectFormatter
    {
        public Dictionary<int, string> enumeration_ = new Dictionary<int, string>();

        public ConfigObjectEnumFormatter(string namePattern, string linkedObjects, string invalid, params  string[] values)
            : base(namePattern, linkedObjects, invalid)
        {
            // Each value may end in an explicit index in parentheses. For example, " Enabled (2) "
            // is trimmed, the text between the last '(' and the final ')' parses as 2, and
            // "Enabled " is stored under 2. A value without a parsable suffix is stored under -1.
            // `Dictionary.Add` throws on a repeated index.
            foreach (var v in values)
            {
                string fp = v.Trim();
                int idx = -1;
                if (fp.Last() == ')')
                {
                    int pk = fp.LastIndexOf('(');
                    if (int.TryParse(fp.Substring(pk + 1, fp.Length - (pk + 2)), out idx))
                    {
                        fp = fp.Substring(0, pk);
                    }
                }
                enumeration_.Add(idx, fp);
            }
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

            Snmp.SnmpElement k;
            if (data.TryGetValueNP(key, out k))
            {
                item.Processed = new string[] { key };

                int rv = k.Int32;
                // The invalid check compares the mapped label, not the raw number. An invalid
                // label expands `Processed` with each linked object name, carrying the key's
                // index.
                if (enumeration_.ContainsKey(rv))
                {
                    if (invalid_ != null)
                    {
                        foreach (var s in invalid_)
                        {
                            if (enumeration_[rv] == s)
                            {
                                item.Valid = false;
                                if (linkedObjects_ != null)
                                {
                                    ObjectName per = new ObjectName(key);
                                    item.Processed = new string[1 + linkedObjects_.Length];
                                    item.Processed[0] = key;
                                    for (int i = 0; i < linkedObjects_.Length; i++)
                                    {
                                        per.NameOnly = linkedObjects_[i];
                                        item.Processed[i + 1] = per.Full;
                                    }
                                }
                                break;
                            }
                        }
                    }

                    return item.Value = enumeration_[rv];
                }
                else
                {
                    // An integer missing from the table is still returned, inside a localized "bad
                    // value" message, for example "* bad value (7)".
                    return item.Value = F.S("config_translator.value_bad_format", "* bad value ({index})").FormatWith(new { index = rv });
                }
            }

            return base.describe(translation, data, key, item);
        }
    }
}
