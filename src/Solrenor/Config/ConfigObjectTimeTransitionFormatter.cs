/*
 * Renders the device clock, stored as six objects, as one time-and-date line under a fixed
 * caption. describe picks the UTC group when the key contains time.utc.year and the local group
 * otherwise. It reads year through second, clamps month and day, and adds an ordinal suffix to the
 * day.
 */
using System;
using Comms;
using Snmp;
using System.Globalization;

namespace Solrenor.Config
{
    class ConfigObjectTimeTransitionFormatter : ConfigObjectFormatter
    {
        /// <summary>
        /// Caption returned by get_name and get_name_pattern for both the UTC and local keys.
        /// </summary>
        public String combinedNameFormat_;
        
        public ConfigObjectTimeTransitionFormatter(String nameFormat, String combinedNameFormat)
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

            SnmpElement element;
            // This table has no placeholder entry, so month m is read at index m - 1; month 3
            // reads MonthNames[2].
            String[] monthText = new String[] { 
                DateTimeFormatInfo.CurrentInfo.MonthNames[0],
                DateTimeFormatInfo.CurrentInfo.MonthNames[1],
                DateTimeFormatInfo.CurrentInfo.MonthNames[2],
                DateTimeFormatInfo.CurrentInfo.MonthNames[3],
                DateTimeFormatInfo.CurrentInfo.MonthNames[4],
                DateTimeFormatInfo.CurrentInfo.MonthNames[5],
                DateTimeFormatInfo.CurrentInfo.MonthNames[6],
                DateTimeFormatInfo.CurrentInfo.MonthNames[7],
                DateTimeFormatInfo.CurrentInfo.MonthNames[8],
                DateTimeFormatInfo.CurrentInfo.MonthNames[9],
                DateTimeFormatInfo.CurrentInfo.MonthNames[10],
                DateTimeFormatInfo.CurrentInfo.MonthNames[11]
            };
            // Missing objects leave zeros, so an empty data set prints midnight on day 1 of the
            // first month of year 0.
            uint sec = 0;
            uint min = 0;
            uint hour = 0;
            uint dom = 0;
            uint mon = 0;
            uint year = 0;
            String number = "";

            if (key.Contains("time.utc.year"))
            {
                item.Processed = new String[] { 
                    "time.utc.year", 
                    "time.utc.month", 
                    "time.utc.day", 
                    "time.utc.hour", 
                    "time.utc.minute",
                    "time.utc.second" 
                };
            }
            else
            {
                item.Processed = new String[] { 
                    "time.local.year", 
                    "time.local.month", 
                    "time.local.day", 
                    "time.local.hour", 
                    "time.local.minute",
                    "time.local.second" 
                };
            }

            // Each read depends on the order of item.Processed: year, month, day, hour, minute,
            // second.
            if (data.TryGetValueNP(item.Processed[0], out element))
            {
                year = element.UInt32;
            }

            if (data.TryGetValueNP(item.Processed[1], out element))
            {
                mon = element.UInt32;
            }

            if (data.TryGetValueNP(item.Processed[2], out element))
            {
                dom = element.UInt32;
            }

            if (data.TryGetValueNP(item.Processed[3], out element))
            {
                hour = element.UInt32;
            }

            if (data.TryGetValueNP(item.Processed[4], out element))
            {
                min = element.UInt32;
            }

            if (data.TryGetValueNP(item.Processed[5], out element))
            {
                sec = element.UInt32;
            }

            // Only month and day are clamped; hour, minute, second and year pass through
            // unchanged, and day 31 is accepted for every month.
            if (mon < 1)
                mon = 1;
            if (mon > 12)
                mon = 12;

            if (dom > 31)
                dom = 31;
            if (dom < 1)
                dom = 1;

            // Days 1, 21 and 31 take the first-form suffix, 2 and 22 the second, 3 and 23 the
            // third; all others, including 11 to 13, keep the fourth form set here.
            number = F.S("number_postfix.fourth", "th");
            switch (dom)
            {
                case 1: case 21: case 31: number = F.S("number_postfix.first", "st"); break;
                case 2: case 22: number = F.S("number_postfix.second", "nd"); break;
                case 3: case 23: number = F.S("number_postfix.third", "rd"); break;
            }

            return item.Value = F.S("config_translator.time_and_date.format", "{hour:d2}:{minute:d2}:{second:d2} on {dom}{suffix} {month} {year}").FormatWith(
                new
                {
                    year = year,
                    month = monthText[mon - 1],
                    dom = dom,
                    suffix = number,
                    hour = hour,
                    minute = min,
                    second = sec
                });
        }
    }
}
