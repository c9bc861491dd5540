using System;
using System.Text;
using System.Linq;

using Solrenor.Comms;

namespace Solrenor.Config
{
    /// <summary>
    /// An instructions for obtaining a human readable representation of a property.
    /// Full name associated with a namePattern_ is populated in item.Name
    /// Human readable value in item.Value
    /// Processed list containing the property used to derived the result in item.Processed
    /// </summary>
    internal class ConfigObjectTimeFormatter : ConfigObjectFormatter
    {
        /// <summary>
        /// Selected by the "unit" field of a "time" entry. Binary values are decoded for
        /// PTP_INTERVAL, UTC and TAI, and INTERVAL reads a UInt32. All other units go to
        /// base.describe.
        /// </summary>
        private enum Units
        {
            NTP_TIMESTAMP,
            PTP_INTERVAL,
            PTP_TIMESTAMP,
            INTERVAL,
            NANOS,
            MILLIS,
            HUNDREDTHS,
            SECONDS,
            MINUTES,
            TAI_TIME_AND_DATE,
            UTC_TIME_AND_DATE
        }

        /// <summary>
        /// Trimmed, lower-cased unit text, kept so write_object_translation_file can write the
        /// "unit:" line back unchanged.
        /// </summary>
        public string unitStr_;

        /// <summary>
        /// An appropriate unit to append to the printed result
        /// </summary>
        public string suffix_;

        private Units unit_ = Units.SECONDS;

        public ConfigObjectTimeFormatter(string nameFormat, string units, string suffix)
            : base(nameFormat, null, null)
        {
            suffix_ = suffix;
            unitStr_ = units.Trim().ToLower();

            // Unknown text leaves unit_ at SECONDS. The "miliseconds" spelling must match the
            // file.
            switch (unitStr_)
            {
                case "ntp_timestamp":
                unit_ = Units.NTP_TIMESTAMP;
                break;

                case "ptp_interval":
                unit_ = Units.PTP_INTERVAL;
                break;

                case "ptp_timestamp":
                unit_ = Units.PTP_TIMESTAMP;
                break;

                case "interval":
                unit_ = Units.INTERVAL;
                break;

                case "nanoseconds":
                unit_ = Units.NANOS;
                break;

                case "miliseconds":
                unit_ = Units.MILLIS;
                break;

                case "hundredths":
                unit_ = Units.HUNDREDTHS;
                break;

                case "seconds":
                unit_ = Units.SECONDS;
                break;

                case "minutes":
                unit_ = Units.MINUTES;
                break;

                case "utc":
                unit_ = Units.UTC_TIME_AND_DATE;
                break;

                case "tai":
                unit_ = Units.TAI_TIME_AND_DATE;
                break;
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
            // Valid is set up front, so even the fall-through paths start out valid.
            item.Valid = true;

            Snmp.SnmpElement k;
            if (data.TryGetValueNP(key, out k) && k.IsValid)
            {
                ObjectInfo info;
                translation.TryGetValue(key, out info);

                ulong ti = 0L;

                // to support time stamps, pull these values out here
                Snmp.SnmpElement.Base eType = k.BaseType;

                bool timeBasedConversion = false;
                if (eType == Snmp.SnmpElement.Base.Binary)
                {
                    timeBasedConversion = true;

                    byte[] raw = k.ByteArray;
                    
                    // Reversal makes BitConverter treat the first byte as most significant on a
                    // little-endian host. Only the 8 least significant bytes are kept, and shorter
                    // arrays are zero-extended. Example: {0x01, 0x00} becomes 256.
                    Array.Reverse(raw);
                    byte[] scratch = new byte[8];
                    Array.Copy(raw, scratch, raw.Length < 8 ? raw.Length : 8);

                    ti = BitConverter.ToUInt64(scratch, 0);
                }

                string res;
                long ticks;

                switch (unit_)
                {
                    case Units.PTP_INTERVAL:
                    // For reasons of simplicity in the GUI, we convert the result to 
                    // seconds and nanoseconds.
                    if (timeBasedConversion)
                    {
                        item.Processed = new string[] { key };
                        item.Valid = true;

                        // The low 16 bits are a sub-nanosecond fraction and are dropped. Example:
                        // ti = 0x59682F000000 gives duration 1500000000, printed as "1S,
                        // 500000000nS".
                        long duration = (long)(ti >> 16);
                        long seconds = duration / 1000000000;
                        long nanos = duration - (seconds * 1000000000);

                        // print just nanos if no time has elapsed yet
                        if (seconds != 0)
                        {
                            return item.Value =
                                string.Format("{0}{2}, {1}{3}", seconds, nanos,
                                ConfigObjectFormatter.F.S("unit.prefix.seconds", "S"),
                                ConfigObjectFormatter.F.S("unit.prefix.nanoseconds", "nS"));
                        }
                        else
                        {
                            return item.Value =
                                string.Format("{0}{1}",
                                nanos,
                                ConfigObjectFormatter.F.S("unit.prefix.nanoseconds", "nS"));
                        }
                    }
                    // Non-binary PTP_INTERVAL values reach the second switch, find no case, and
                    // end in base.describe.
                    break;

                    case Units.UTC_TIME_AND_DATE:
                    case Units.TAI_TIME_AND_DATE:
                    if (timeBasedConversion)
                    {
                        item.Processed = new string[] { key };
                        item.Valid = true;

                        string timeZone = unit_ == Units.UTC_TIME_AND_DATE ?
                            ConfigObjectFormatter.F.S("time_zone.utc", "UTC"):
                            ConfigObjectFormatter.F.S("time_zone.tai", "TAI");

                        // NTP time value of 0 means that no data has been received, so just return without
                        // trying to convert
                        if (ti == 0)
                        {
                            return item.Value = string.Format("{0}: {1}", timeZone,
                                ConfigObjectFormatter.F.S("config_translator.value_not_set", "Not set"));
                        }

                        // the value is a second count since 1st January 1990, converted to ticks
                        ticks = ((long)ti * TimeSpan.TicksPerSecond) + new DateTime(1990, 1, 1).Ticks;

                        // out of range
                        if (ticks > DateTime.MaxValue.Ticks || ticks < DateTime.MinValue.Ticks)
                        {
                            return item.Value = 
                                string.Format("{0}: {2} ({1})", timeZone,
                                ti, ConfigObjectFormatter.F.S("config_translator.value_out_of_range", "Out of range"));
                        }

                        DateTime vdt = new DateTime(ticks);

                        return item.Value = string.Format("{0}: {1}", timeZone, vdt);
                    }
                    break;
                }

                // For these however, we need to check the unit and not the type
                switch (unit_)
                {
                    case Units.INTERVAL:
                    // Evaluations assume data is in less then 32-bits (UInt32)
                    UInt32 cv = k.UInt32;
                    UInt32 s1 = cv / 1000;
                    UInt32 s2 = s1 / 1000;
                    UInt32 s3 = s2 / 1000;

                    StringBuilder vsr = new StringBuilder();
                    if (s3 > 0)
                    {
                        Double x = cv * 1.0 / 1000000000;
                        vsr.AppendFormat("{0} Seconds", x);
                    }
                    else if (s2 > 0)
                    {
                        Double x = cv * 1.0 / 1000000;
                        vsr.AppendFormat("{0} mS", x);
                    }
                    else if (s1 > 0)
                    {
                        Double x = cv * 1.0 / 1000;
                        vsr.AppendFormat("{0} uS", x);                      
                    }
                    else
                    {
                        vsr.AppendFormat("{0} nS", cv);
                    }
                    item.Processed = new string[] { key };
                    item.Valid = true;
                    return item.Value = vsr.ToString();
                }
            }

            // Invalid or missing elements, and units not handled above, use the base formatting.
            return base.describe(translation, data, key, item);
        }
    }
}
