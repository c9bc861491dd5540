/*
 * Shows the first listed object minus each later one, followed by a unit. The constructor takes
 * the caption and the unit from a pattern split at ';'.
 */
using System;
using System.Linq;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    class ConfigObjectSubtractFormatter : ConfigObjectFormatter
    {
        public String[] objects_;

        public ConfigObjectSubtractFormatter(String namePattern, params String[] valueObjects)
            : base(namePattern.Split(';').First())
        {
            objects_ = valueObjects;

            // Without a ';', First and Last are the same part, so the whole trimmed pattern also
            // becomes the unit.
            PrintUnit_ = namePattern.Split(';').Last().Trim();

            if (PrintUnit_ != null)
                FormattUnit_ = String.Copy(PrintUnit_);
        }

        public override String describe(ObjectMetadata translation, SnmpSet data, String key, PrintItem item)
        {
            SnmpElement element;
            Int32 value = 0;

            item.Valid = true;
            item.Processed = new String[] { key };

            // first item is always the base.
            if (data.TryGetValueNP(objects_.First().Trim(), out element) && element.IsValid)
            {
                value = element.Int32;
            }

            // Absent or invalid objects are skipped, so a missing base starts from 0; values 100,
            // 30 and 20 give 50.
            for (int i = 1; i < objects_.Length; i++)
            {
                if (data.TryGetValueNP(objects_[i].Trim(), out element) && element.IsValid)
                {
                    value -= element.Int32;
                }
            }

            String s = String.Format("{0}", value);

            if (FormattUnit_ != null)
                s = unitConversion(s, FormattUnit_, out PrintUnit_);

            // unitConversion may rewrite PrintUnit_; the unit gets an s appended unless the text
            // is exactly 1.
            return item.Value = String.Format("{0} {1}", s, ((s != "1") ? PrintUnit_ + "s" : PrintUnit_));
        }
    }
}
