using System;

using Solrenor.Comms;
using ExtensionMethods;
using System.Globalization;

namespace Solrenor.Config
{
    /// <summary>
    /// An instructions for obtaining a human readable representation of a property.
    /// Full name associated with a namePattern_ is populated in item.Name
    /// Human readable value in item.Value
    /// Processed list containing the property used to derived the result in item.Processed
    /// </summary>
    internal class ConfigObjectPulseFormatter : ConfigObjectFormatter
    {
        public string combinedNameFormat_;

        public ConfigObjectPulseFormatter(string nameFormat, string linkedObjects, string invalid, string combinedNameFormat)
            : base(nameFormat, linkedObjects, invalid)
        {
            combinedNameFormat_ = combinedNameFormat;
        }

        /// <summary>
        /// The output.type values checked below; a match makes the item invalid with an empty
        /// value.
        /// </summary>
        string[] invalid_ = new string[] { "1", "2", "3", "4", "5" };

        /// <summary>
        /// Formats a time given in hundredths of a second. Each threshold is strict, so without
        /// plural 360000 gives "60:00.000 minute", 6000 gives "60.000 second" and 100 gives "1000
        /// mS".
        /// </summary>
        private string convert_hundredths(UInt32 input, bool plural)
        {
            // if in English, don't pluralize on 1
            if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName != "en")
            {
                plural = false;
            }
            if (input > 36000 * 10)
            {
                // into hours! -- 360,000 hundredths of a second.
                UInt32 h = input / (36000 * 10);
                input -= h * (36000 * 10);
                UInt32 m = input / (60 * 100);
                input -= m * (60 * 100);
                // Argument 5 is the unit and 4 its suffix, so 372000 gives "01:02:00.000 hour".
                return String.Format("{0:d2}:{1:d2}:{2:d2}.{3:d3} {5}{4}", h, m, input / 100, (input % 100) * 10,
                    plural && h > 1 ? "s" : "", F.S("config_translator.unit.hour", "hour"));
            }
            else if (input > 60 * 100)
            {
                // into minutes! -- 6,000 hundredths of a second
                UInt32 m = input / (60 * 100);
                input -= m * (60 * 100);
                return String.Format("{0:d2}:{1:d2}.{2:d3} {4}{3}", m, input / 100, (input % 100) * 10,
                    plural && m > 1 ? "s" : "", F.S("config_translator.unit.minute", "minute"));
            }
            else if (input > 100)
            {
                // Plural starts at 200, that is two seconds or more; 150 gives "01.500 second".
                return String.Format("{0:d2}.{1:d3} {3}{2}", input / 100, (input % 100) * 10,
                    plural && input > 199 ? "s" : "", F.S("config_translator.unit.second", "second"));
            }
            else
            {
                // 100 or less is shown in milliseconds, so 7 gives "70 mS".
                return String.Format("{0} {1}", input * 10, F.S("unit.prefix.milliseconds", "mS"));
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
            // All four pulse objects and output.type are read at the key's array index.
            ObjectName ln = new ObjectName(key);
            item.Valid = true;
            // This order fixes the values[] slots below: duration, frequency, frequency base,
            // offset.
            item.Processed = new string[] {
                string.Format("output.pulse.duration.{0}", ln.ArrayIndex),
                string.Format("output.pulse.frequency.{0}", ln.ArrayIndex),
                string.Format("output.pulse.frequency_base.{0}", ln.ArrayIndex),
                string.Format("output.pulse.offset.{0}", ln.ArrayIndex)
            };

            // check for invalid combinations
            Snmp.SnmpElement k;
            if (data.TryGetValueNP(string.Format("output.type.{0}", ln.ArrayIndex), out k) && k != null && k.IsValid)
            {
                string sk = k.String;
                if (invalid_ != null)
                {
                    foreach (var s in invalid_)
                    {
                        if (sk == s)
                        {
                            item.Valid = false;
                            return item.Value = "";
                        }
                    }
                }
            }

            uint[] values = new uint[4];
            int c = 0;

            foreach (var pp in item.Processed)
            {
                if (data.TryGetValueNP(pp, out k))
                {
                    // Only found values are stored, so c reaches 4 only when all four exist.
                    values[c++] = k.UInt32;
                }
            }

            if (c == 4)
            {
                string intervalUnit = F.S("config_translator.unit.second", "second");
                // Frequency base picks the interval: 0 day, 1 hour, 2 minute, 3 second; any other
                // value keeps second.
                switch (values[2])
                {
                    case 0: intervalUnit = F.S("config_translator.unit.day", "day"); break;
                    case 1: intervalUnit = F.S("config_translator.unit.hour", "hour"); break;
                    case 2: intervalUnit = F.S("config_translator.unit.minute", "minute"); break;
                    case 3:
                    intervalUnit = F.S("config_translator.unit.second", "second");
                    // Base 3 with a count of 1000 is reported as a 1kHz square wave, ignoring
                    // duration and offset.
                    if (values[1] == 1000)  // case 3 might be a 1kHz signal
                    {
                        return item.Value = F.S("config_translator.pulse_type.1khz_square", "1Khz Square wave");
                    }
                    break;
                }

                // A zero count or zero duration is shown as 1.
                if (values[1] == 0) values[1] = 1;
                if (values[0] == 0) values[0] = 1;

                // The plural s on pulse needs English and a count above 1; duration is never
                // pluralized, while the offset may be.
                bool plural = CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "en";

                // 1000 pulses of 100 milliseconds, first pulse 500 milliseconds after on time
                // (number of pulses) pulses of (duration of pulse), first pulse (offset) after (time unit) on time
                return item.Value = F.S("config_translator.lable.pulses_per.format", "{count} {duration} pulse{plural} per {interval} offset by {offset}")
                    .FormatWith(new { count = values[1], duration = convert_hundredths(values[0], false), plural = plural && values[1] > 1 ? "s" : "", 
                        interval = intervalUnit, offset = convert_hundredths(values[3], true) });
            }

            // If any of the four is missing, nothing is marked processed and the value is empty,
            // though the item stays valid.
            item.Processed = new string[] { };
            return item.Value = "";
        }
    }
}
