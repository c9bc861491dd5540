/*
 * Renders a daylight-saving transition rule, held as five separate device objects, as one readable
 * line under a fixed caption. describe picks the start (ldt_on) or end (ldt_off) group from the
 * key and reads day of week, instance, month, hour and minute. It clamps these into the ranges its
 * lookup tables allow, then formats either a fixed date or a relative weekday rule. The five names
 * it reads are recorded in item.Processed.
 */
using System;
using System.Globalization;
using System.Linq;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    class ConfigObjectDSTTransitionFormatter : ConfigObjectFormatter
    {
        /// <summary>
        /// Caption returned for every key, in place of the per-object name format passed to the
        /// base class.
        /// </summary>
        public String combinedNameFormat_;
        
        public ConfigObjectDSTTransitionFormatter(String nameFormat, String combinedNameFormat)
            : base(nameFormat)
        {
            combinedNameFormat_ = combinedNameFormat;
        }

        public override string get_name(SnmpSet data, string key, PrintItem item)
        {
            // Sets and returns the same caption for both the on and off groups; data and key are
            // not consulted.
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
            // Index 0 is a placeholder for month code 0, so indexes 1 to 12 line up with the month
            // numbers; names come from the current culture on each call.
            String[] monthText = new String[] { 
                F.S("config_translator.month.invalid", "Invalid"),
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
            // Index 0 stands for a fixed date; indexes 1 to 7 map to the culture's day names
            // starting from Sunday, matching the day-of-week codes.
            String[] dayText = new String[] {
                F.S("config_translator.day_of_week.fixed", "Fixed Date"),
                DateTimeFormatInfo.CurrentInfo.DayNames[0], //Sunday
                DateTimeFormatInfo.CurrentInfo.DayNames[1], //Monday
                DateTimeFormatInfo.CurrentInfo.DayNames[2], //Tuesday
                DateTimeFormatInfo.CurrentInfo.DayNames[3], //Wednesday
                DateTimeFormatInfo.CurrentInfo.DayNames[4], //Thursday
                DateTimeFormatInfo.CurrentInfo.DayNames[5], //Friday
                DateTimeFormatInfo.CurrentInfo.DayNames[6]  //Saturday
            };
            // Any object missing from data leaves its value at 0, which the steps below turn into
            // the first month, a fixed date and instance 1.
            uint minute = 0;
            uint hour = 0;
            uint mon = 0;
            uint inst = 0;
            uint dow = 0;

            // Any key without ldt_on, not only an ldt_off key, reads the end group.
            if (key.Contains("ldt_on"))
            {
                item.Processed = new String[] { 
                    "localtime.ldt_on.day_of_week", 
                    "localtime.ldt_on.instance", 
                    "localtime.ldt_on.month", 
                    "localtime.ldt_on.time.hour", 
                    "localtime.ldt_on.time.minute" 
                };
            }
            else
            {
                item.Processed = new String[] { 
                    "localtime.ldt_off.day_of_week", 
                    "localtime.ldt_off.instance", 
                    "localtime.ldt_off.month", 
                    "localtime.ldt_off.time.hour", 
                    "localtime.ldt_off.time.minute" 
                };
            }

            // The order of item.Processed fixes which variable each read fills, so both arrays
            // above must keep day of week, instance, month, hour, minute.
            if (data.TryGetValueNP(item.Processed[0], out element))
            {
                dow = element.UInt32;
            }

            if (data.TryGetValueNP(item.Processed[1], out element))
            {
                inst = element.UInt32;
            }

            if (data.TryGetValueNP(item.Processed[2], out element))
            {
                mon = element.UInt32;
            }

            if (data.TryGetValueNP(item.Processed[3], out element))
            {
                hour = element.UInt32;
            }

            if (data.TryGetValueNP(item.Processed[4], out element))
            {
                minute = element.UInt32;
            }

            // 0=INVALID, 1-12=January-December
            if (mon < 1)
                mon = 1;
            // Clamping keeps mon a valid index into monthText; a raw 15 is shown as the twelfth
            // month.
            if (mon > 12)
                mon = 12;

            // 0=FIXED, 1=SUNDAY, 2=MONDAY, 3=TUESDAY, 4=WEDNESDAY, 5=THURSDAY, 6=FRIDAY, 7=SATURDAY
            if (dow > 7)
                dow = 7;

            // 1=First, 2=Second, 3=Third, 4+=Fourth/Last
            if (inst < 1)
                inst = 1;

            // Day of week 0 means instance is a day of the month. The suffix starts in the fourth
            // form and switches on the last digit for 1-3, 21-23, 31 and so on: inst 22 gives 22 %
            // 10 = 2, the second form, while 12 fails both tests and keeps the fourth form.
            if (dow < 1)
            {
                String number = "";

                number = F.S("number_postfix.fourth", "th");
                if (inst < 4 ||
                    (inst > 20 && inst % 10 < 4 && inst % 10 > 0))
                {
                    switch (inst % 10)
                    {
                        case 1: number = F.S("number_postfix.first", "st"); break;
                        case 2: number = F.S("number_postfix.second", "nd"); break;
                        case 3: number = F.S("number_postfix.third", "rd"); break;
                    }
                }

                return item.Value = F.S("config_translator.dst_absolute.format", "{instance}{suffix} {month} at {hour:d2}:{minute:d2}").FormatWith(
                    new
                    {
                        instance = inst,
                        suffix = number,
                        month = monthText[mon],
                        hour = hour,
                        minute = minute,
                    });
            }

            // For a weekday rule, instances 1 to 4 pick ordinal words and anything above 4 picks
            // the last-occurrence text, so inst 5 reads as last.
            String dayInst = "";
            switch (inst)
            {
                case 1: dayInst = F.S("day_of_month.first", "1st"); break;
                case 2: dayInst = F.S("day_of_month.second", "2nd"); break;
                case 3: dayInst = F.S("day_of_month.third", "3rd"); break;
                case 4: dayInst = F.S("day_of_month.fourth", "4th"); break;
                default: dayInst = F.S("day_of_month.last", "last"); break;
            }

            return item.Value = F.S("config_translator.dst_relative.format", "{instance} {day} of {month} at {hour:d2}:{minute:d2}").FormatWith(
                new
                {
                    instance = dayInst,
                    day = dayText[dow],
                    month = monthText[mon],
                    hour = hour,
                    minute = minute
                });
        }
    }
}
