/*
 * Builds one line listing the clock sources in priority order, joined by =>, under a fixed
 * caption. describe reads the ntp, ptp, irig and trimble priority objects, skips any that are
 * absent, and sorts the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    class ConfigObjectPriorityFormatter : ConfigObjectFormatter
    {
        public String combinedNameFormat_;

        public ConfigObjectPriorityFormatter(String nameFormat, String combinedNameFormat)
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
            item.Valid = true;
            item.Processed = new String[]
            {
                "source.ntp.priority", 
                "source.ptp.priority", 
                "source.irig.priority", 
                "source.trimble.priority"
            };

            SnmpElement element;
            List<KeyValuePair<int, String>> list = new List<KeyValuePair<int, String>>();
            // The trimble source gets the GNSS label unless a MaxSats object exists with a value
            // of 14 or less, which selects the GPS label.
            Boolean multiGnssFound = true;

            if (data.ContainsKey("MaxSats"))
            {
                multiGnssFound = data["MaxSats"].Int32 > 14;
            }

            foreach (String processed in item.Processed)
            {
                if (data.TryGetValueNP(processed, out element))
                {
                    String sourceName = processed.Split('.')[1];

                    switch (sourceName)
                    {
                        case "ntp":
                            // The sort key is priority times ten plus a tiebreak, 4 for ntp down
                            // to 1 for trimble, so equal priorities list trimble, irig, ptp, ntp
                            // in that order. For example, ptp 0, trimble 1 and ntp 1 give keys 3,
                            // 11 and 14.
                            list.Add(new KeyValuePair<int, String>(element.Int32 * 10 + 4, F.S("clock_source.sntp", "SNTP")));
                        break;
                        case "ptp":
                            list.Add(new KeyValuePair<int, String>(element.Int32 * 10 + 3, F.S("clock_source.ptp", "PTP")));
                        break;
                        case "irig":
                            list.Add(new KeyValuePair<int, String>(element.Int32 * 10 + 2, F.S("clock_source.irigb", "IRIG-B")));
                        break;
                        case "trimble":
                            list.Add(new KeyValuePair<int, String>((element.Int32 * 10 + 1), (multiGnssFound? F.S("gnss.constellation.multi", "GNSS") : F.S("gnss.constellation.gps", "GPS"))));
                        break;
                        default:
                        break;
                    }
                }
            }

            list.Sort((x, y) => x.Key.CompareTo(y.Key));

            // Ascending keys put the lowest priority number first; when no source is found the
            // value is an empty string.
            return item.Value = String.Join(" => ", 
                list.Select(x => x.Value)
                .ToArray());
        }
    }
}
