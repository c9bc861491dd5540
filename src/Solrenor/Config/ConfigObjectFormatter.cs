/*
 * Turns one SNMP configuration entry into a display name and a display value, both written into a
 * `PrintItem`. The constructor splits a "pattern;unit" string and two comma lists: linked object
 * names and values that count as invalid. `get_name` expands {token} placeholders in the pattern
 * using the key's index and related entries in the same data set. `describe` formats the value by
 * its SNMP type, marks invalid values, then applies unit conversion and English pluralization.
 * Each instance takes its default `orderHint_` from a static counter, so display order follows
 * construction order.
 */
using System;
using System.Text;
using System.Linq;
using Solrenor.Comms;

using ResHelpers;
using ExtensionMethods;
using System.Globalization;

namespace Solrenor.Config
{
    internal class ConfigObjectFormatter
    {
        protected static ResHelper F = new ResHelper("[find]SharedControls", true);

        /// <summary>
        /// Sort objects in the order in which they should be presented to the user
        /// </summary>
        private static int ordering = 0;

        /// <summary>
        /// String to use for setting name mask
        /// </summary>
        public string namePattern_;

        /// <summary>
        /// Unit text taken from after the ';' in the name pattern. `describe` appends it to the
        /// value and overwrites it through `unitConversion` on every call.
        /// </summary>
        public string PrintUnit_;
        /// <summary>
        /// Keeps the configured unit, so each call to `describe` converts from the original unit
        /// even after `PrintUnit_` has been replaced by a converted one.
        /// </summary>
        public string FormattUnit_;
        public bool isPassword_;

        /// <summary>
        /// Do not print the result of this object
        /// </summary>
        public bool DontPrint { get; set; }

        /// <summary>
        /// Provides a mechanism to control order in which results are displayed to the user
        /// </summary>
        public int OrderGroup { get; set; }

        /// <summary>
        /// Provides a mechanism to control order in which results are displayed to the user
        /// </summary>
        public int OrderHint
        {
            get
            {
                return orderHint_;
            }
            set
            {
                // Setting the hint also moves `OrderGroup` to the same value. Setting `OrderGroup`
                // alone leaves the hint unchanged.
                OrderGroup = orderHint_ = value;
            }
        }

        /// <summary>
        /// Provides a mechanism to control order in which results are displayed to the user
        /// </summary>
        public int orderHint_;

        // property/object names of linked objects for compatibility check
        public string[] linkedObjects_;

        // values considered invalid
        public string[] invalid_;

        public ConfigObjectFormatter(string namePattern, string linkedObjects, string invalid, bool isPassword = false)
        {
            orderHint_ = ordering++;
            isPassword_ = isPassword;

            if (namePattern != null)
            {
                // Only the first and last segments are used. For example, "Timeout {index};second"
                // gives the pattern "Timeout {index}" and the unit "second". A pattern with no ';'
                // leaves both unit fields null.
                var tokens = namePattern.Split(';');

                namePattern_ = tokens.First().Trim();

                if (tokens.Length > 1)
                {
                    PrintUnit_ = tokens.Last().Trim();
                }

                if (PrintUnit_ != null)
                {
                    FormattUnit_ = string.Copy(PrintUnit_);
                }
            }

            if (linkedObjects != null)
            {
                // Entries are trimmed, so "a, b" becomes ["a", "b"].
                string[] tokens = linkedObjects.Split(',');
                for (int i = 0; i < tokens.Length; i++) tokens[i] = tokens[i].Trim();
                linkedObjects_ = tokens;
            }

            if (invalid != null)
            {
                string[] tokens = invalid.Split(',');
                for (int i = 0; i < tokens.Length; i++) tokens[i] = tokens[i].Trim();
                invalid_ = tokens;
            }
        }

        public virtual string get_name_pattern()
        {
            return namePattern_;
        }

        public virtual string get_name(Snmp.SnmpSet data, string key, PrintItem item)
        {
            if (namePattern_ == null)
            {
                return item.Name = null;
            }

            var name = new ObjectName(key);
            // Defaults to the multi-constellation label when neither satellite-count key exists. A
            // maximum of 12 satellites, for example, gives false, and {gnss} prints the GPS text.
            bool multiGnssFound = true;
            if (data.ContainsKey("MaxSats"))
            {
                multiGnssFound = data["MaxSats"].Int32 > 14;
            }
            else if (data.ContainsKey("gps.sat_count.max"))
            {
                multiGnssFound = data["gps.sat_count.max"].Int32 > 14;
            }

            var pp = new StringBuilder();

            // A sub-device index above zero prefixes the port name in parentheses and records the
            // sub-device on the item.
            if (name.SubDeviceIndex > 0)
            {
                pp.AppendFormat("({0})", EthernetPorts.Name(name.SubDeviceIndex));

                item.SubDevice = name.SubDeviceIndex;
            }

            bool numbersHandled = false;
            int s = 0, i = 0;
            // `s` is the scan position and `i` is the next '{'. After a token, `s` rests on the
            // '}' and `++s` moves past it. For example, "Port {aidx} rate" with index 2 yields
            // "Port B rate".
            while ((i = namePattern_.IndexOf('{', s)) > -1)
            {
                // add part of name before token
                pp.Append(namePattern_.Substring(s, i - s));

                // A '{' without a closing '}' ends expansion. `s` is reset to `i`, so the rest of
                // the pattern, including the '{', is copied literally.
                if ((s = namePattern_.IndexOf('}', i + 1)) > -1)
                {
                    // extract token name
                    string token = namePattern_.Substring(i + 1, s - (i + 1));

                    switch (token)
                    {
                        case "0":
                        case "index":
                        numbersHandled = true;
                        pp.Append(name.ArrayIndex.ToString());
                        break;

                        case "tfrq":
                        numbersHandled = true;
                        switch (name.ArrayIndex)
                        {
                            // Indexes 1 and 2 get fixed labels. Any other index prints as a
                            // number.
                            case 1: pp.Append("P13"); break;
                            case 2: pp.Append("P14"); break;

                            default:
                            pp.Append(name.ArrayIndex.ToString());
                            break;
                        }
                        break;

                        case "twav":
                        numbersHandled = true;
                        switch (name.ArrayIndex)
                        {
                            case 1: pp.Append("P15"); break;
                            case 2: pp.Append("P16"); break;

                            default:
                            pp.Append(name.ArrayIndex.ToString());
                            break;
                        }
                        break;


                        case "outputname":
                        numbersHandled = true;

                        Snmp.SnmpElement ke;
                        // Uses the output's designator string when the data holds one, otherwise
                        // the bare index.
                        if (data.TryGetValueNP(
                            string.Format("output.port_designator.{0}", name.ArrayIndex),
                            out ke))
                        {
                            pp.Append(ke.String);
                        }
                        else
                        {
                            pp.Append(name.ArrayIndex.ToString());
                        }
                        break;

                        case "aidx":
                        numbersHandled = true;
                        // Maps index 1 to 'A', 2 to 'B', and so on.
                        pp.Append((char)((name.ArrayIndex - 1) + 'A'));
                        break;

                        case "gnss":
                        numbersHandled = true;
                        pp.Append(multiGnssFound ? F.S("gnss.constellation.multi", "GNSS") : F.S("gnss.constellation.gps", "GPS"));
                        break;

                        case "user":
                        numbersHandled = true;
                        // this gets the name of the referenced item

                        // this part of the name may be empty.
                        string vn = string.Format("({0})", F.S("config_translator.unnamed_user", "unnamed"));

                        ke = null;
                        // A user whose row status is present and not 1 shows as disabled.
                        // Otherwise the user name is used if it is non-empty, else the unnamed
                        // text. A missing row status goes straight to the name lookup.
                        if (data.TryGetValueNP(string.Format("user.row_status.{0}", name.ArrayIndex), out ke)
                            && ke.Int32 != 1)
                        {
                            vn = string.Format("({0})", F.S("config_translator.disabled_user", "Disabled"));
                            pp.Append(vn);
                        }
                        else
                        {
                            if (data.TryGetValueNP(string.Format("user.name.{0}", name.ArrayIndex), out ke))
                            {
                                string n = ke.String;
                                if (n.Length > 0) vn = string.Format("({0})", n);
                            }
                            pp.Append(vn);
                        }
                        break;

                        case "group":
                        numbersHandled = true;
                        // this gets the name of the referenced item

                        // this part of the name may be empty.
                        vn = string.Format("({0})", F.S("config_translator.unnamed_group", "unnamed"));

                        // Same naming rule as {user}, but with no status check.
                        if (data.TryGetValueNP(string.Format("group.name.{0}", name.ArrayIndex), out ke))
                        {
                            string n = ke.String;
                            if (n.Length > 0) vn = string.Format("({0})", n);
                        }
                        pp.Append(vn);
                        break;

                        default:
                        // invalid token
                        pp.Append(namePattern_.Substring(i, s + 1 - i));
                        break;
                    }
                }
                else
                {
                    // no closing bracket. Stop here
                    s = i;
                    break;
                }
                ++s;
            }

            // Add rest of name
            pp.Append(namePattern_.Substring(s));

            // if there are multiple instances of the same object, then it would be nice to 
            // have the index of the field appended to the end. Only do this if there are no
            // field specifiers within the title though.
            if (!numbersHandled && name.ArrayIndex > 0)
            {
                pp.Append(string.Format("[{0}]", name.ArrayIndex));
            }
            return item.Name = pp.ToString();
        }

        /// <summary>
        /// Without this override chain, a missing key leaves `res` null and ends in the "not found"
        /// message. A key whose element is not valid yields an empty value.
        /// </summary>
        public virtual string describe(ObjectMetadata translation, Snmp.SnmpSet data, string key, PrintItem item)
        {
            string res = null;
            item.Valid = true;

            item.Processed = new string[] { key };

            Snmp.SnmpElement k;

            if (data.TryGetValueNP(key, out k))
            {
                Snmp.SnmpElement.Base eType = k.BaseType;

                // The SNMP element returned is the "empty" element, which is not valid.
                // Return with nothing
                if (!k.IsValid)
                {
                    // do this because Int32.ToString returns "0" if you pass it the empty element the
                    // way we want it to be empty
                    res = "";
                }
                else if (key.Contains("subscription.ipv4_address") && eType != Snmp.SnmpElement.Base.IPAddress)
                {
                    res = k.IPv4.ToString();
                }
                else
                {
                    switch (eType)
                    {
                        case Snmp.SnmpElement.Base.Boolean:
                        // The unit text "invert" swaps the true and false labels.
                        if (PrintUnit_ == "invert")
                        {
                            res = k.Bool ? F.S("config_translator.boolean.false", "False") : F.S("config_translator.boolean.true", "True");
                        }
                        else
                        {
                            res = k.Bool ? F.S("config_translator.boolean.true", "True") : F.S("config_translator.boolean.false", "False");
                        }
                        break;

                        case Snmp.SnmpElement.Base.IPAddress:
                        res = k.IPv4.ToString();
                        break;

                        default:
                        if (isPassword_)
                        {
                            res = "********";
                        }
                        else
                        {
                            res = k.String;
                        }
                        break;
                    }
                }
            }

            // The invalid list is matched against the formatted text, before unit conversion and
            // unit suffixes are applied.
            if (res != null)
            {
                if (invalid_ != null)
                {
                    foreach (var s in invalid_)
                    {
                        if (res == s)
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

                if (FormattUnit_ != null)
                {
                    // `PrintUnit_` is reset from `FormattUnit_` on every call, so repeated calls
                    // do not compound the conversion.
                    res = unitConversion(res, FormattUnit_, out PrintUnit_);
                }

                if (PrintUnit_ != null)
                {
                    if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "en")
                    {
                        // English adds "s" unless the value is exactly "1". For example, "5" with
                        // "second" gives "5 seconds", and "1.5" with "hour" gives "1.5 hours".
                        return item.Value = string.Format("{0} {1}", res, res != "1" ? PrintUnit_ + "s" : PrintUnit_);
                    }
                    else
                    {
                        return item.Value = string.Format("{0} {1}", res, PrintUnit_);
                    }
                }
                else
                {
                    return item.Value = res;
                }
            }

            return item.Value = F.S("config_translator.name_key_not_found.format", "** Key {key} not found.").FormatWith(new { key });
        }

        /// <summary>
        /// Text that does not parse as a decimal is returned unchanged, with `unit_` set to the
        /// given unit. For example, "90" with "Minute to Hour" gives "1.5" and the localized
        /// "hour". Any unit other than the two named conversions keeps the number and the unit
        /// text.
        /// </summary>
        public string unitConversion(string value, string unit, out string unit_)
        {
            Decimal reValue;
            unit_ = unit;
            if (!Decimal.TryParse(value, out reValue))
            {
                return value;
            }
            switch (unit)
            {
                case "Minute to Hour":
                reValue = reValue / 60;
                unit_ = F.S("config_translator.unit.hour", "hour");
                break;
                case "Second to Minute":
                reValue = reValue / 60;
                unit_ = F.S("config_translator.unit.minute", "minute");
                break;
                default:
                break;
            }
            // The result goes through `double` before formatting, so "30.0" with an unknown unit
            // prints as "30".
            return string.Format("{0}", (double)reValue);
        }
    }
}
