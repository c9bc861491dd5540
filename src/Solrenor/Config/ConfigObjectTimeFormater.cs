/*
 * Turns a units keyword into a time unit when constructed, and formats an SNMP value for a
 * configuration key through the base formatter. describe looks the key up in the SnmpSet and
 * checks the element's base type. For non-integer types it also checks whether the element's text
 * parses as a decimal. Each of these branches ends in the base class's describe with the same
 * arguments, so the returned text and the processed and valid outputs come from there.
 */
using System;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    internal class ConfigObjectTimeFormater : ConfigObjectFormatter
    {
        private enum Units
        {
            NTP_TIMESTAMP = 0,
            PTP_INTERVAL = 1,
            PTP_TIMESTAMP = 2,
            NANOS = 3,
            MILLIS = 4,
            HUNDREDTHS = 5,
            SECONDS = 6,
            MINUTES = 7,
            TAI_TIME_AND_DATE = 8,
            UTC_TIME_AND_DATE = 9
        }

        private string suffix_;

        /// <summary>
        /// SECONDS is the default, and the constructor keeps it when the units keyword matches no
        /// case.
        /// </summary>
        Units unit_ = Units.SECONDS;

        /// <summary>
        /// The base constructor gets null for both arguments after the name format.
        /// </summary>
        private ConfigObjectTimeFormater(string nameFormat, string units, string suffix)
            : base(nameFormat, null, null)
        {
            suffix_ = suffix;
            // Matching ignores surrounding whitespace and case, so " UTC " selects
            // UTC_TIME_AND_DATE. A null units argument throws here.
            switch (units.Trim().ToLower())
            {
                case "ntp_timestamp":
                    unit_ = Units.NTP_TIMESTAMP;
                    break;

                case "ptp_timestamp":
                    unit_ = Units.PTP_TIMESTAMP;
                    break;

                case "ptp_interval":
                    unit_ = Units.PTP_INTERVAL;
                    break;

                case "nanoseconds":
                    unit_ = Units.NANOS;
                    break;

                // The keyword is matched exactly as spelled here, with one l.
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
            Console.WriteLine("unit {0}", unit_);
        }
            

        public override String describe(ObjectMetadata translation, SnmpSet data, String key, out String[] processed, out Boolean valid)
        {
            // Set before the lookup; base.describe assigns it again through its out parameter.
            valid = true;
            SnmpElement d;
            if (data.TryGetValueNP(key, out d)) {
                if (d.IsValid)
                {
                    SnmpElement.Base bt = d.BaseType;
                    switch (bt) {
                        case SnmpElement.Base.Integer:
                        case SnmpElement.Base.Unsigned:
                        case SnmpElement.Base.Integer64:
                        case SnmpElement.Base.Unsigned64:
                            break;
                        default:
                            // A non-integer element counts as numeric if its text converts to
                            // decimal. For example, "1.5" converts, while "abc" throws
                            // FormatException, which is caught. Other exceptions, such as
                            // OverflowException, propagate.
                            try {
                                Convert.ToDecimal(d.String);
                            }
                            catch (FormatException) {
                                return base.describe(translation, data, key, out processed, out valid);    
                            }
                            break;
                    }
                    return base.describe(translation, data, key, out processed, out valid);
                }
            }
            // Reached when the key is missing or the element is invalid.
            return base.describe(translation, data, key, out processed, out valid);
        }
    }
}
