/*
 * Static access to localized text and embedded resources through one shared ResHelper stored in
 * helper, plus a translator that turns a device status line into display strings. Only S checks
 * helper for null and falls back to its default, so the stream and object lookups need helper set
 * first. TranslateStatusString takes every label from S, so its English defaults appear when no
 * helper is set.
 */
using System.IO;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ResHelpers
{
    static class R
    {
        /// <summary>
        /// Shared by every member, so assign it before calling anything other than S.
        /// </summary>
        public static ResHelper helper;

        public static Stream FindManifestStream(string name)
        {
            return helper.FindManifestStream(name);
        }

        public static Stream ManifestStream(string name)
        {
            return helper.ManifestStream(name);
        }

        public static Stream ResourceStream(string name)
        {
            return helper.rm.GetStream(name);
        }

        public static object ResourceObject(string name)
        {
            return helper.rm.GetObject(name);
        }

        public static string S(string name, string def = null)
        {
            if (helper == null)
                return def;
            return helper.S(name, def);
        }

        /// <summary>
        /// The input is comma-separated: the first item is a status with an optional source in
        /// parentheses, and the rest are alarm flags. With default texts, "Synced (GPS),Low Sats"
        /// gives ["Synced (GPS)", "Satellites Low"].
        /// </summary>
        public static List<string> TranslateStatusString(string input)
        {
            List<string> strings = new List<string>();
            String status;

            String[] values = input.Split(',');

            // Status words are matched by prefix, ignoring case. Any other status keeps the text
            // before the first parenthesis, trimmed.
            if (values[0].ToLower().StartsWith("tuning"))
                status = R.S("time_tab.status_value.tuning", "Tuning");
            else if (values[0].ToLower().StartsWith("synced"))
                status = R.S("time_tab.status_value.synced", "Synced");
            else if (values[0].ToLower().StartsWith("holdover"))
                status = R.S("time_tab.status_value.holdover", "Holdover");
            else if (values[0].ToLower().StartsWith("non-holdover"))
                status = R.S("time_tab.status_value.out_of_sync", "Out of Sync");
            else
                status = values[0].Split('(').First().Trim();

            // A known source suffix at the end is replaced by its localized name. An unknown one
            // is appended as the text after the last opening parenthesis, so "Locked (XYZ)" stays
            // "Locked (XYZ)".
            if (values[0].ToLower().EndsWith("(gnss)"))
                status += " (" + R.S("gnss.constellation.multi", "GNSS") + ")";
            else if (values[0].ToLower().EndsWith("(gps)"))
                status += " (" + R.S("gnss.constellation.gps", "GPS") + ")";
            else if (values[0].ToLower().EndsWith("(irigb)"))
                status += " (" + R.S("clock_source.irigb", "IRIG-B") + ")";
            else if (values[0].ToLower().EndsWith("(ptp)"))
                status += " (" + R.S("clock_source.ptp", "PTP") + ")";
            else if (values[0].ToLower().EndsWith("(ntp)"))
                status += " (" + R.S("clock_source.sntp", "SNTP") + ")";
            else if (values[0].ToLower().EndsWith("(test)"))
                status += " (" + R.S("clock_source.test", "Test") + ")";
            else if (values[0].Contains('('))
                status += " (" + values[0].Split('(').Last();

            strings.Add(status);

            // Each remaining flag is trimmed and lowercased before matching, and unknown flags are
            // dropped, so the list holds the status plus only the recognized alarms.
            for (int i = 1; i < values.Length; i++)
            {
                switch (values[i].Trim().ToLower())
                {
                    // Alarms
                    case "irig alarm":
                        strings.Add(R.S("alarm.no_irig_b", "No IRIG-B Input"));
                        break;
                    case "antenna alarm":
                        strings.Add(R.S("alarm.antenna_fault", "Antenna Fault"));
                        break;
                    case "low sats":
                        strings.Add(R.S("alarm.satellites_low", "Satellites Low"));
                        break;
                    case "power a fail":
                        strings.Add(R.S("alarm.no_power_a", "No Power A"));
                        break;
                    case "power b fail":
                        strings.Add(R.S("alarm.no_power_b", "No Power B"));
                        break;
                    case "factory reset armed":
                        strings.Add(R.S("alarm.frp_active", "Factory Reset Armed"));
                        break;
                    default:
                        break;
                }

            }

            return strings;
        }
    }
}
