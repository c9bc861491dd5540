using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Snmp;
using System.IO;
using System.Text;

namespace Comms
{
    /// <summary>
    /// Holds the state learned from the last configuration block parsed, plus the objects
    /// catalogue; one instance serves one layout, legacy or current, for its whole life because the
    /// flag is fixed in the constructor.
    /// </summary>
    class RCMTranslator
    {
        /// <summary>
        /// Bits of the output_config byte owned by outputs 1, 2 and 3, indexed by output number
        /// minus one. The three masks share no bits, so each output's type can be changed without
        /// disturbing the others, and bit 0 stays free for output 3's invert flag.
        /// </summary>
        static byte[] outputConfigMask = new byte[]{ 0x24, 0x48, 0x90};
        /// <summary>
        /// One row per output and one column per output.type value: decoding picks the first column
        /// whose pattern equals the masked byte, and encoding ORs in the column for the requested
        /// type after clearing the mask. Example for output 1: masked bits 0x20 match column 1, so
        /// output.type.1 is 1. Because column 2 is 0x00 in every row, an output whose bits are all
        /// clear decodes as type 2. Type values written back must be 0 to 3, since they index the
        /// column directly.
        /// </summary>
        static byte[,] outputConfigType = new byte[,] 
        {
            { 0x04, 0x20, 0x00, 0x24 },
            { 0x40, 0x48, 0x00, 0x08 },
            { 0x10, 0x80, 0x00, 0x90 }
        };

        /// <summary>
        /// Bit masks within alt.security.options. binary_to_config decodes the enable,
        /// password-change and write-check bits; config_to_binary rebuilds only the enable and
        /// password-change bits and leaves every other bit as read.
        /// </summary>
        const byte RCM_SECURITY_BLOCK_BROADCASTS = 0x08;
        const byte RCM_SECURITY_WRITE_CHECK = 0x04;
        const byte RCM_SECURITY_PASSWORD_CHANGE = 0x02;
        const byte RCM_SECURITY_ENABLE = 0x01;

        /// <summary>
        /// Bits in alt.system.licences; a set bit turns the matching licence key into
        /// Int32.MaxValue and keeps the ntp. or ptp. keys in the parsed set.
        /// </summary>
        const byte RCM_LICENSE_NTP = 0x80;
        const byte RCM_LICENSE_PTP = 0x40;
        const byte RCM_LICENSE_PTP_DEBUG = 0x01;

        /// <summary>
        /// Bits of alt.ntp.flags, decoded into ntp.enable, ntp.md5_auth and
        /// ntp.ignore_when_unsynced and packed back one key at a time through apply_flag, so bits
        /// with no key survive a round trip.
        /// </summary>
        const byte RCM_NTP_ENABLE = 0x04;
        const byte RCM_NTP_SUPPRESS_NULL_TIMESTAMPS = 0x02;
        const byte RCM_NTP_USE_MD5 = 0x01;

        /// <summary>
        /// Bits of alt.ptp.flags. PEER_TO_PEER maps to delay mechanism 2 (clear gives 1) and LAYER2
        /// to transport 1 (clear gives 2); RCM_PTP_MORE marks alt.ptp.flags_2 as valid and is set
        /// on write whenever flags_2 is non-zero.
        /// </summary>
        const byte RCM_PTP_TWO_STEP = 0x80;
        const byte RCM_PTP_SLAVE_ONLY = 0x40;
        const byte RCM_PTP_PEER_TO_PEER = 0x20;
        const byte RCM_PTP_LAYER2 = 0x10;
        const byte RCM_PTP_ACTIVE = 0x08;
        const byte RCM_PTP_OFFSET = 0x04;
        const byte RCM_PTP_MACADDR = 0x02;
        const byte RCM_PTP_MORE = 0x01;

        /// <summary>
        /// Bits of alt.ptp.flags_2, a field that exists only in the current layout and is read as
        /// zero unless RCM_PTP_MORE is set in alt.ptp.flags.
        /// </summary>
        const byte RCM_PTP_PDELAY_ALTERNATIVE = 0x01;
        const byte RCM_PTP_ALT_OFFSET_ENABLE = 0x02;
        const byte RCM_PTP_ALT_OFFSET_REQUIRE = 0x04;
        const byte RCM_PTP_ALT_OFFSET_AUTO = 0x08;
        const byte RCM_PTP_ALT_OFFSET_UTC_RELATIVE = 0x10;
        const byte RCM_PTP_ALT_OFFSET_UTC_TIME = 0x20;
        const byte RCM_PTP_C37_238_TLV_REQUIRE = 0x40;
        const byte RCM_PTP_MOON_PHASE_ENABLE = 0x80;

        /// <summary>
        /// Fixed at construction: selects offsetL rather than offset for every field, drops fields
        /// with no legacy offset from the field list, and switches binary_to_status to the shorter
        /// legacy record.
        /// </summary>
        bool legacy;
        /// <summary>
        /// Set by binary_to_config for unit kinds TTM, N1 and OTCCM300. When true, outputs 1 and 3
        /// are swapped between the set and the block, binary output 1 is hidden on read, the
        /// version string is dropped and config_to_binary does not rebuild the serial configuration
        /// byte.
        /// </summary>
        public bool isTTM = false;
        /// <summary>
        /// Recomputed on every parse from the function bits; when false, the power-supply alarm
        /// keys are removed from the parsed set. D or E hardware always ends with false.
        /// </summary>
        bool hasDualSupplies = false;
	    /// <summary>
	    /// Set when the host version byte marks D or E hardware; such units lose dual-supply
	    /// handling, the 9-bit serial key and the decoding of the newer serial configuration byte.
	    /// </summary>
	    public bool isDHardware = false;

        private List<string> missingObjects = new List<string>();

        /// <summary>
        /// Fills this instance's objects catalogue; the static field table is built later, the
        /// first time a ConfigAccessor is constructed.
        /// </summary>
        public RCMTranslator(bool _legacy)
        {
            legacy = _legacy;
            setup_objects();
        }

        /// <summary>
        /// Stamps every element of a set with access, tag and constraints. Access comes from the
        /// objects catalogue, and any key not listed there becomes ReadOnly; this matters because
        /// ConfigAccessor.copy_to_binary writes only ReadWrite elements, so the access set here
        /// decides which values a later config_to_binary writes straight into the block. Always
        /// returns true.
        /// </summary>
        private bool set_access(Snmp.SnmpSet values)
        {
            // Tags are pre-incremented, so the first element gets 11 and each following element,
            // in the set's enumeration order, gets the next number.
            uint currentTag= 10;

	        // we've changed read/write
	        // so this list needs maintaining at the same time
            foreach (KeyValuePair<string, SnmpElement> value in values)
            {
                if (objects.ContainsKey(value.Key))
                {
                    if (objects[value.Key].readOnly)
                    {
                        value.Value.Access = SnmpElement.AccessType.ReadOnly;
                    }
                    else
                    {
                        value.Value.Access = SnmpElement.AccessType.ReadWrite;
                    }
                }
                else
                {
                    // if we can't find it assume ReadOnly
                    value.Value.Access = SnmpElement.AccessType.ReadOnly;
                }

                // Tags are reassigned on every call, so an element's tag depends on its position
                // in this set rather than on its key.
                value.Value.Tag = ++currentTag;
		        // constraints will needs to be pushed into the values	
                value.Value.Constraints = SnmpElement.CommonConstraints(new ObjectName(value.Key).NameOnly, false, null);
            }

            return true;
        }

        /// <summary>
        /// Raw timing bytes for one output as read from the block; the defaults here only survive
        /// when the matching field is absent from the accessor's field list. The decoder looks for
        /// the first unit whose bit 6 is clear and treats it as the frequency field, and bit 7 of
        /// day carries the invert flag for outputs 1 and 2 with a set bit meaning not inverted.
        /// </summary>
        class Pulse
        {
            public byte hundredth = 0;
            public byte day = 0xff;
            public byte hour = 0xff;
            public byte minute = 0xff;
            public byte second = 1;

            public Pulse()
            {}
        }

        /// <summary>
        /// Numeric unit kinds; the value is stored in host.kind, and config_to_binary maps it back
        /// to function-byte bits. The low five bits of the unit-kind byte are compared against
        /// these values to recognise TTM, N1 and OTCCM300 directly.
        /// </summary>
        enum UnitKind
        {
            TTM = 1,
            TCG01E = 2,
            NTS = 3,
            OTCCM300 = 4, // CM300
            OTCCM400 = 5, // CM400
            OTCCM200 = 6, // CM200
            GEC = 7,
            TCG02E_MPH = 8,
            TCG08E = 9,
            TCG02E_T1E1 = 10,
            TCG02E = 11,
            N1 = 12,
            TNCGE = 13,
            NTSV2 = 14,
            TCG01G = 15,
            TCG02G = 16,
            TCG02G_T1E1 = 17,
            TCG02G_MPH = 18, 
        };

        /// <summary>
        /// Parses a configuration block into a set, or returns null when the block is null or
        /// shorter than the active layout's minimum. Directly mapped fields come from
        /// copy_from_binary; the loop then decodes packed fields into derived keys, and the rest of
        /// the method derives unit kind, version strings, outputs, serial settings and subscription
        /// slots before removing keys that do not apply. It also updates isTTM, isDHardware,
        /// hasDualSupplies and detectedUnitKind, which later calls depend on.
        /// </summary>
        public SnmpSet binary_to_config(byte[] binary)
        {
            // The minimums are the end offsets that ConfigAccessor.init_fields computes for each
            // layout.
            if ((binary == null) || binary.Length < (legacy ? ConfigAccessor.minLengthLegacy : ConfigAccessor.minLength))
            {
                return null;
            }

            // Display names indexed by unit kind minus one; a kind of 0 or one beyond the list
            // becomes Unknown.
            string[] unitModRev = new string[] { "TTM01E", "TCG01E", "NTS 02-E", "CM300", "CM400", "CM200", "GEC", "TCG02E-MPH", "TCG08E", "TCG02E-T1E1", "TCG02E", "N1", "MULTISYNC", "NTS 03-E", "TCG01G", "TCG02G", "TCG02G-T1E1", "TCG02G-MPH", "TTM01-G", "PTP TRANSLATOR" };

            // we first need to read all of the default values
            ConfigAccessor extractor = new ConfigAccessor(binary, legacy);
            // Only keys present in the objects catalogue are copied here, and IPv4 fields come
            // back typed as addresses; the alt. fields are left for the loop below.
            Snmp.SnmpSet binary_config = extractor.copy_from_binary(objects);

            // Stay false unless the licence byte is seen; a false flag later removes every ntp. or
            // ptp. key from the result.
            bool wants_ntp = false;
	        bool wants_ptp = false;

            uint tmpValue;

            // unitKindRaw is the whole byte, unitKind its low five bits and unitIndex its top
            // three bits; unitKindStr becomes the model name with an optional /P suffix, used in
            // snmp.sysDescr.
            byte unitKindRaw = 0;
            byte unitKind = 0;
            byte unitIndex = 0;
            string unitKindStr = "";

            // Version string published as host.version and inside snmp.sysDescr; it keeps this
            // value only when none of the hardware-version branches below applies, and is set to
            // null for TTM-type units.
            string version = "E000";
            string gpsVersion = null;

            byte function1 = 0;
            byte function2 = 0;
            byte function3 = 0;
            ushort switch1 = 0;
            byte switch2 = 0;
            byte switch3 = 0;
            byte serialBpaFlag = 0;
            // Matches the field's own default; hasSerialConfig records whether the byte was
            // actually read, and the new-location serial decoding runs only when it was.
            byte serialConfigFlags = 8;
            bool hasSerialConfig = false;
            byte outputConfig = 0;
            byte release = 0;
            byte gpsVariant = 0;
            ushort gpsVersionRaw = 0;
            byte hostVersion = 0;
            byte hostEVersion = 0;
            byte build = 0;

            // One entry per output, indexed by output number minus one; the loop fills them and
            // the output section after the loop decodes them.
            Pulse[] pulse = { new Pulse(), new Pulse(), new Pulse() };
            // Queued notification targets as (subscription type, address): 0x87 for syslog fields
            // and 0x80 for SNMP trap fields. There are two syslog and five trap fields, so at most
            // seven entries can be queued, exactly the seven subscription slots filled later.
            List<Tuple<int, IPAddress>> snmpTraps = new List<Tuple<int, IPAddress>>();

            // DHCP is inferred from a zero stored address: reading the four address bytes as one
            // UInt32 gives zero only when every byte is zero. config_to_binary applies the same
            // rule in reverse by writing a zero address when DHCP is enabled.
            binary_config.Set("ipv4.dhcp.enable", BitConverter.ToUInt32(binary_config["ipv4.address"].ByteArray, 0) == 0);
            // No field holds a link-local-only option, so it is always reported as false.
            binary_config.Set("ipv4.link_local_only", false);

            // first drop in anything that's missing with default vals
            if (!binary_config.ContainsKey("system.product_code"))
            {
                // Placeholders are added only when copy_from_binary produced nothing for the key;
                // system.product_code has no field at all and is reset to an empty string near the
                // end of the method anyway.
                binary_config.Set("system.product_code", "");
            }
            if (!binary_config.ContainsKey("system.unitname"))
            {
                binary_config.Set("system.unitname", "");
            }
            if (!binary_config.ContainsKey("system.sub_device_index"))
            {
                binary_config.Set("system.sub_device_index", (uint)0);
            }

            // lstOffset and ldtOffset collect a sign (bit 31) and a minute count from three fields
            // each; holdoff collects the low byte and an optional high byte of the sync-alarm
            // holdoff. All three are converted after the loop.
            uint lstOffset = 0;
            uint ldtOffset = 0;
            uint holdoff = 0;

            // Walks the layout's field list. Some cases rely on the order in which init_fields
            // adds the fields: alt.system.unique_id needs the unit-kind byte read first, and
            // alt.ptp.flags_2 needs rcm.ptp_extended from alt.ptp.flags.
            foreach (string key in extractor.FieldList)
            {
                // Keys already copied directly are skipped, so only fields missing from the
                // objects catalogue, mostly the alt. ones, reach the switch.
                if (binary_config.ContainsKey(key))
                {
                    continue;
                }

                switch (key)
                {
                    case "alt.system.unit_kind":
                        {
                            // Example: a raw byte 0x45 gives unit kind 5 (0x45 & 0x1F) and unit
                            // index 2 (0x45 >> 5); system.model becomes CM400 and the display name
                            // becomes CM400/P2.
                            unitKindRaw = Convert.ToByte(extractor.get(key));

                            // we'll split the unit kind into the unit kind and unit index
                            binary_config.Set("rcm.system.unit_kind", unitKind = (byte)(unitKindRaw & 0x1F));
                            binary_config.Set("rcm.system.unit_index", unitIndex = (byte)(unitKindRaw >> 5));
                            binary_config.Set("rcm.system.is_ttm", (UnitKind)unitKind == UnitKind.TTM);

                            // Bounds check before indexing: kind 0 or any kind past the end of the
                            // list gives Unknown instead of an out-of-range index.
                            if ((unitKind > 0) && (unitKind <= unitModRev.Length))
                            {
                                unitKindStr = unitModRev[unitKind - 1];
                            }
                            else
                            {
                                unitKindStr = "Unknown";
                            }

                            binary_config.Set("system.model", unitKindStr);

                            if (unitIndex > 0)
                            {
                                unitKindStr = string.Format("{0}/P{1}", unitKindStr, unitIndex);
                            }
                            break;

                        }
                    case "alt.system.unique_id":
                        {
                            // Five bytes: the stored four-byte id goes to positions 1 to 4 and the
                            // raw unit-kind byte to position 0, which holds the real value only
                            // when the unit-kind case ran earlier in the loop.
                            byte[] blob = new byte[5];                         
                            Array.Copy((byte[])extractor.get(key), 0, blob, 1, 4);
                            blob[0] = unitKindRaw; // needed for maintenance mode check
                            binary_config.Set("rcm.system.unique_id", blob);
                            break;
                        }
                    case "alt.system.loader_version":
                        {
                            string.Format("{0}", Convert.ToUInt16(extractor.get(key)));
                            continue;
                        }
                    case "alt.security.password.current":
                        {
                            // Passwords pass through as raw byte arrays under rcm. names;
                            // config_to_binary writes the current one back directly and the new
                            // one only when security and password change both end up enabled.
                            binary_config.Set("rcm.security.password.current", (byte[])extractor.get(key));
                            continue;
                        }
                    case "alt.security.password.new":
                        {
                            binary_config.Set("rcm.security.password.new", (byte[])extractor.get(key));
                            continue;
                        }
                    case "alt.security.options":
                        {
                            // Three independent bits become booleans; config_to_binary rebuilds
                            // only the enable and password-change bits from them.
                            byte b = Convert.ToByte(extractor.get(key));
                            binary_config.Set("rcm.security.enable", (b & RCM_SECURITY_ENABLE) == RCM_SECURITY_ENABLE);
                            binary_config.Set("rcm.security.change", (b & RCM_SECURITY_PASSWORD_CHANGE) == RCM_SECURITY_PASSWORD_CHANGE);
                            binary_config.Set("rcm.write_check", (b & RCM_SECURITY_WRITE_CHECK) == RCM_SECURITY_WRITE_CHECK);
                            continue;
                        }
                    // The stored tail is appended to a fixed three-byte prefix to form
                    // system.mac_address. The full address is then split on colons and each part
                    // parsed as a hex byte, with any part that fails to parse becoming 0.
                    case "alt.eth.mac_tail":
                        {
                            binary_config.Set("system.mac_address", string.Format("00:1d:7f:{0}", (string)extractor.get(key)));
                            uint systemSerialNumber = 0;
                            uint organization = 0;
                            byte[] macTail = binary_config["system.mac_address"].String.Split(':').Select(x => { byte b; return byte.TryParse(x, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b) ? b : default(byte); }).ToArray();
                            // The serial number is the last two MAC bytes taken high byte first,
                            // plus 30300 when the fourth byte is non-zero, printed with five
                            // digits. Example: tail 00:12:34 gives 0x1234 = 4660 and the serial
                            // 04660; tail 01:02:03 gives 0x0203 = 515, plus 30300, so 30815.
                            systemSerialNumber = macTail[macTail.Length - 2];
                            systemSerialNumber <<= 8;
                            systemSerialNumber |= macTail[macTail.Length - 1];
                            organization = macTail[3];
                            if (organization != 0)
                            {
                                // adjust serial number so that MAC tails match legacy serial numbers
                                systemSerialNumber += 30300;

                            }
                            binary_config.Set("system.serial_number", string.Format("{0:D5}", systemSerialNumber));
                            continue;
                        }
                    // The VLAN priority and id were copied directly before this loop; this case
                    // overrides both with zero when the enable byte is 0. On write,
                    // config_to_binary derives the enable byte from whether either value is
                    // non-zero.
                    case "alt.eth.vlan.enable":
                        {
                            byte enabled = Convert.ToByte(extractor.get(key));
                            if (enabled == 0)
                            {
                                // Mask VLAN ID to zero regardless of set value
                                binary_config.Set("eth.vlan.priority", (uint)0);
                                binary_config.Set("eth.vlan.id", (uint)0);
                            }
                            continue;
                        }
                    case "alt.security.reset_code":
                        {
                            binary_config.Set("rcm.security_reset_code", Convert.ToByte(extractor.get(key)));
                            continue;
                        }
                    // Each licence is all-or-nothing: Int32.MaxValue when its bit is set, 0
                    // otherwise. The same test records wants_ntp and wants_ptp for pruning after
                    // the loop; block_insecure and install are fixed placeholders.
                    case "alt.system.licences":
                        {
                            byte b = (byte)Convert.ToByte(extractor.get(key));
                            binary_config.Set("system.licenses.ntp", (wants_ntp = (b & RCM_LICENSE_NTP) != 0) ? Int32.MaxValue : 0);
                            binary_config.Set("system.licenses.ptp", (wants_ptp = (b & RCM_LICENSE_PTP) != 0) ? Int32.MaxValue : 0);
                            binary_config.Set("system.licenses.block_insecure", 0);
                            binary_config.Set("system.licenses.install", "");
                            continue;
                        }
                    case "alt.syslog.destination.ipv4.1":
                    case "alt.syslog.destination.ipv4.2":
                        {
                            // An all-zero address marks an unused slot and is not queued. With the
                            // field order from init_fields, syslog entries are queued ahead of
                            // trap entries, so they take the lowest subscription slots.
                            if (BitConverter.ToUInt32((byte[])extractor.get(key), 0) == 0) continue;
                            snmpTraps.Add(new Tuple<int, IPAddress>(0x87, new IPAddress((byte[])extractor.get(key))));
                            continue;
                        }
                    // Trap destinations are queued with type 0x80; config_to_binary sends
                    // subscription types 0, 1, 3 and 0x80 back to these five fields.
                    case "alt.snmp.trap.destination.ipv4.1":
                    case "alt.snmp.trap.destination.ipv4.2":
                    case "alt.snmp.trap.destination.ipv4.3":
                    case "alt.snmp.trap.destination.ipv4.4":
                    case "alt.snmp.trap.destination.ipv4.5":
                        {
                            if (BitConverter.ToUInt32((byte[])extractor.get(key), 0) == 0) continue;
                            snmpTraps.Add(new Tuple<int, IPAddress>(0x80, new IPAddress((byte[])extractor.get(key))));
                            continue;
                        }
                    case "alt.ntp.ref_id":
                        {
                            binary_config.Set("ntp.ref_id", (byte[])extractor.get(key));
                            continue;
                        }
                    // The enable, MD5 and suppress-null-timestamp bits become booleans; other bits
                    // of the byte have no key but are kept on write, because config_to_binary
                    // changes only the bits whose keys it receives.
                    case "alt.ntp.flags":
                        {
                            byte b = Convert.ToByte(extractor.get(key));
                            binary_config.Set("ntp.enable", (b & RCM_NTP_ENABLE) != 0);
                            binary_config.Set("ntp.md5_auth", (b & RCM_NTP_USE_MD5) != 0);
                            binary_config.Set("ntp.ignore_when_unsynced", (b & RCM_NTP_SUPPRESS_NULL_TIMESTAMPS) != 0);
                            continue;
                        }
                    // The slot number is the key's last dot-separated part, so
                    // alt.ntp.md5_key.value.3 maps to ntp.key.value.3 and ntp.key.broadcast.3.
                    case "alt.ntp.md5_key.value.1":
                    case "alt.ntp.md5_key.value.2":
                    case "alt.ntp.md5_key.value.3":
                    case "alt.ntp.md5_key.value.4":
                    case "alt.ntp.md5_key.value.5":
                        {
                            byte n = Convert.ToByte(key.Split('.').Last());
                            binary_config.Set(string.Format("ntp.key.value.{0}", n), (byte[])extractor.get(key));
                            // ntp.key.broadcast is derived as true whenever the key bytes read
                            // back are non-empty; config_to_binary has no field to write it to.
                            binary_config.Set(string.Format("ntp.key.broadcast.{0}", n), binary_config[string.Format("ntp.key.value.{0}", n)].ByteArray.Length != 0);
                            continue;
                        }
                    // Decodes alt.ptp.flags into enable, two-step, slave-only, delay mechanism,
                    // transport and the extended flag; the numeric encodings for delay mechanism
                    // (2 or 1) and transport (1 or 2) are mirrored in config_to_binary.
                    case "alt.ptp.flags":
                        {
                            byte b = Convert.ToByte(extractor.get(key));
                            binary_config.Set("ptp.enable", (b & RCM_PTP_ACTIVE) != 0);
                            binary_config.Set("ptp.default.two_step", (b & RCM_PTP_TWO_STEP) != 0);
                            binary_config.Set("ptp.default.slave_only", (b & RCM_PTP_SLAVE_ONLY) != 0);
                            binary_config.Set("ptp.port.delay_mechanism.1", (uint)(((b & RCM_PTP_PEER_TO_PEER) != 0) ? 2 : 1));
                            binary_config.Set("ptp.port.transport.1", (uint)(((b & RCM_PTP_LAYER2) != 0) ? 1 : 2));
                            binary_config.Set("rcm.ptp_extended", (b & RCM_PTP_MORE) != 0);
                            continue;
                        }
                    case "alt.ptp.flags_2":
                        {
                            byte b = Convert.ToByte(extractor.get(key));
                            // The second flags byte is treated as zero unless the extended bit was
                            // seen first, so its bits are ignored whenever the first byte does not
                            // mark it as valid.
                            if (!binary_config.ContainsKey("rcm.ptp_extended") || !binary_config["rcm.ptp_extended"].Bool)
                            {
                                b = 0;
                            }
                            binary_config.Set("ptp.default.pdelay_alt", (b & RCM_PTP_PDELAY_ALTERNATIVE) != 0);
                            binary_config.Set("ptp.tlv.localtime.require", (b & RCM_PTP_ALT_OFFSET_REQUIRE) != 0);
                            binary_config.Set("ptp.tlv.localtime.enable", (b & RCM_PTP_ALT_OFFSET_ENABLE) != 0);
                            binary_config.Set("ptp.tlv.localtime.utc_relative", (b & RCM_PTP_ALT_OFFSET_UTC_RELATIVE) != 0);
                            binary_config.Set("ptp.tlv.localtime.utc_time", (b & RCM_PTP_ALT_OFFSET_UTC_TIME) != 0);
                            binary_config.Set("ptp.tlv.c37_238.require", (b & RCM_PTP_C37_238_TLV_REQUIRE) != 0);
                            binary_config.Set("ptp.tlv.approx_moon_phase_enable", (b & RCM_PTP_MOON_PHASE_ENABLE) != 0);
                            continue;
                        }  
                    // Bit 0 (BPA) and bit 1 (event recording) become options; the whole byte is
                    // kept because bit 5 takes part in unit-kind detection and bit 0 also selects
                    // where the serial settings are read from.
                    case "alt.function1":
                        {
                            function1 = Convert.ToByte(extractor.get(key));
                            binary_config.Set("host.options.bpa", (function1 & 0x01) == 0x01);
                            binary_config.Set("input.event_recording.enable", (function1 & 0x02) == 0x02);

                            continue;
                        }
                    // Bit 7 (fibre slave) and bit 2 (DTE serial) become options; the byte is kept
                    // for unit-kind detection (bits 0, 1 and 4), the TTM mobile-GPS bit 5 and the
                    // MaxSats rule on bit 7.
                    case "alt.function2":
                        {
                            function2 = Convert.ToByte(extractor.get(key));
                            binary_config.Set("host.options.fibre_slave", (function2 & 0x80) == 0x80);
                            binary_config.Set("host.options.dte_serial", (function2 & 0x04) == 0x04);
                            continue;
                        }
                    // The low byte is ORed into holdoff; the high-byte case may add bits 8 to 15,
                    // and the total is multiplied by 10 after the loop.
                    case "alt.clock.sync_alarm_holdoff":
                        {
                            holdoff |= Convert.ToUInt16(extractor.get(key));
                            continue;
                        }
                    case "alt.clock.sync_alarm_holdoff_hi":
                        {
                            tmpValue = Convert.ToUInt16(extractor.get(key));
                            // A high byte of 0xFF leaves holdoff as the low byte alone. Example:
                            // low 6 with the default high 0xFF gives clock.sync_alarm_holdoff 60;
                            // low 0x10 with high 0x01 gives 0x110 = 272, so 2720.
                            if (tmpValue >= 0xFF)
                            {
                                // alarm delay is suppressed, use default value specified by server
                                continue;
                            }

                            tmpValue <<= 8;
                            holdoff |= tmpValue;
                            continue;
                        }  
                    // Kept for the output section, which reads each output's type bits and output
                    // 3's invert bit (bit 0) from it.
                    case "alt.output_config":
                        {
                            outputConfig = Convert.ToByte(extractor.get(key));
                            continue;
                        }    
                    case "alt.output.pulse.day.1":
                    case "alt.output.pulse.day.2":
                    case "alt.output.pulse.day.3":
                        {
                            // The output number is the key's last part; subtracting one gives the
                            // pulse array index.
                            uint ocnt = (uint)(Convert.ToByte(key.Split('.').Last()) - 1);

                            pulse[ocnt].day = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    case "alt.output.pulse.hour.1":
                    case "alt.output.pulse.hour.2":
                    case "alt.output.pulse.hour.3":
                        {
                            byte ocnt = (byte)(Convert.ToByte(key.Split('.').Last()) - 1);
                            pulse[ocnt].hour = Convert.ToByte(extractor.get(key));
                            continue;
                        }    
                    case "alt.output.pulse.minute.1":
                    case "alt.output.pulse.minute.2":
                    case "alt.output.pulse.minute.3":
                        {
                            byte ocnt = (byte)(Convert.ToByte(key.Split('.').Last()) - 1);
                            pulse[ocnt].minute = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    case "alt.output.pulse.second.1":
                    case "alt.output.pulse.second.2":
                    case "alt.output.pulse.second.3":
                        {
                            byte ocnt = (byte) (Convert.ToByte(key.Split('.').Last()) - 1);
                            pulse[ocnt].second = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    case "alt.output.pulse.hundredths.1":
                    case "alt.output.pulse.hundredths.2":
                    case "alt.output.pulse.hundredths.3":
                        {
                            byte ocnt = (byte)(Convert.ToByte(key.Split('.').Last()) - 1);
                            pulse[ocnt].hundredth = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    case "alt.localtime.lst_offset.sign":
                        {
                            byte sign = Convert.ToByte(extractor.get(key));
                            // Only a sign byte of 255 marks a negative offset, recorded in bit 31;
                            // any other value leaves the offset positive.
                            if (sign != 255) continue;
                            lstOffset |= 0x80000000;
                            continue;
                        }
                    // Hours and minutes accumulate as minutes in the low bits. Example: sign 255,
                    // hour 5, minute 30 gives 0x80000000 plus 330, which becomes -330 after the
                    // loop; the order of the three fields does not matter because such small
                    // totals never reach bit 31.
                    case "alt.localtime.lst_offset.hour":
                        {
                            tmpValue = Convert.ToUInt32(extractor.get(key));
                            lstOffset += tmpValue * 60;
                            continue;
                        }
                    case "alt.localtime.lst_offset.minute":
                        {
                            tmpValue = Convert.ToUInt32(extractor.get(key));
                            lstOffset += tmpValue;
                            continue;
                        }
                    case "alt.localtime.ldt_offset.sign":
                        {
                            byte sign = Convert.ToByte(extractor.get(key));
                            if (sign != 255) continue;
                            ldtOffset |= 0x80000000;
                            continue;
                        }
                    case "alt.localtime.ldt_offset.hour":
                        {
                            tmpValue = Convert.ToUInt32(extractor.get(key));
                            ldtOffset += tmpValue * 60;
                            continue;
                        }
                    case "alt.localtime.ldt_offset.minute":
                        {
                            tmpValue = Convert.ToUInt32(extractor.get(key));
                            ldtOffset += tmpValue;
                            continue;
                        }
                    // Bit 7 set: day_of_week 0 and instance from the low five bits. Bit 7 clear:
                    // day_of_week from bits 3 to 6 plus one and instance from the low three bits.
                    // Example: the default 0x05 decodes to day_of_week 1, instance 5, and 0x83 to
                    // day_of_week 0, instance 3. config_to_binary packs the two keys back the same
                    // way.
                    case "alt.localtime.ldt_on.sunday":
                        {
                            byte ldt_on = Convert.ToByte(extractor.get(key));
                            if ((ldt_on & 0x80) == 0x80)
                            {
                                binary_config.Set("localtime.ldt_on.day_of_week", (byte)0);
                                binary_config.Set("localtime.ldt_on.instance", (byte)(ldt_on & 0x1F));
                            }
                            else
                            {
                                binary_config.Set("localtime.ldt_on.day_of_week", (byte)((ldt_on >> 3) + 1));
                                binary_config.Set("localtime.ldt_on.instance", (byte)(ldt_on & 0x07));
                            }
                            continue;
                        }
                    // Same encoding as the DST start byte; the default 0x01 decodes to day_of_week
                    // 1, instance 1.
                    case "alt.localtime.ldt_off.sunday":
                        {
                            byte ldt_off = Convert.ToByte(extractor.get(key));

                            if ((ldt_off & 0x80) == 0x80)
                            {
                                binary_config.Set("localtime.ldt_off.day_of_week", (byte)0);
                                binary_config.Set("localtime.ldt_off.instance", (byte)(ldt_off & 0x1F));
                            }
                            else
                            {
                                binary_config.Set("localtime.ldt_off.day_of_week", (byte)((ldt_off >> 3) + 1));
                                binary_config.Set("localtime.ldt_off.instance", (byte)(ldt_off & 0x07));
                            }

                            continue;
                        }
                    case "alt.gnss.atmos_code":
                        {
                            binary_config.Set("rcm.gps.atmos_code", Convert.ToByte(extractor.get(key)));
                            continue;
                        }
                    // Bits 15 down to 7 and bit 5 each map to one boolean, and the low four bits
                    // give serial.string.1; bit 6 is not decoded. Example: the default 0xC00B sets
                    // binary_seconds and ieee1344_extensions, clears the others and gives
                    // serial.string.1 = 11.
                    case "alt.switch1":
                        {
                            switch1 = Convert.ToUInt16(extractor.get(key));
                            binary_config.Set("output.irig.binary_seconds.1", ((switch1 >> 15) & 0x1) == 1);
                            binary_config.Set("output.irig.ieee1344_extensions.1", ((switch1 >> 14) & 0x1) == 1);
                            binary_config.Set("output.irig.afnor_nf_s87_500.1", ((switch1 >> 13) & 0x1) == 1);
                            binary_config.Set("output.irig.use_utc_time.1", ((switch1 >> 12) & 0x1) == 1);
                            binary_config.Set("output.dcf77.use_utc_time.1", ((switch1 >> 11) & 0x1) == 1);
                            binary_config.Set("serial.string.use_utc_time.1", ((switch1 >> 10) & 0x1) == 1);
                            binary_config.Set("clock.force_in_sync", ((switch1 >> 9) & 0x1) == 1);
                            binary_config.Set("clock.suppress_out_of_sync_indicators", ((switch1 >> 8) & 0x1) == 1);
                            binary_config.Set("clock.suppress_outputs_when_out_of_sync", ((switch1 >> 7) & 0x1) == 1);
                            binary_config.Set("output.irig.odd_parity.1", ((switch1 >> 5) & 0x1) == 1);
                            binary_config.Set("serial.string.1", (switch1 & 0x0F));
                            continue;
                        }
                    // Bit 7 is the automatic-DST suppression flag; bits 0-1 and 2-3 hold the
                    // old-location baud and parity codes, used after the loop only when function1
                    // bit 0 (BPA) is set.
                    case "alt.serial.bpa.flag":
                        {
                            serialBpaFlag = Convert.ToByte(extractor.get(key));
                            binary_config.Set("time.local.suppress_automatic_dst", (serialBpaFlag & 0x80) == 0x80);
                            continue;
                        }
                    // Bit 2 maps to IRIG input monitoring and bit 4 to power alarm suppression;
                    // the top two bits select the TTM output plug-in type after the loop.
                    case "alt.switch2":
                        {
                            switch2 = Convert.ToByte(extractor.get(key));
                                binary_config.Set("input.irig.monitor", (switch2 & 0x04) == 0x04);
                                binary_config.Set("alarms.suppress.power", (switch2 & 0x10) == 0x10);
                            continue;
                        }
                    case "alt.host.version":
                        {
                            hostVersion = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    case "alt.host.eversion":
                        {
                            hostEVersion = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    // This field has no legacy offset, so hasSerialConfig is true only for
                    // current-layout blocks; the new-location serial decoding after the loop
                    // depends on it.
                    case "alt.serial.config.flags":
                        {
                            hasSerialConfig = true;
                            serialConfigFlags = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    // Bit 1 marks the dual-supply group and bit 3 picks the G variant during
                    // unit-kind detection; config_to_binary rewrites both from host.kind.
                    case "alt.function3":
                        {
                            function3 = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    // Only bit 7 is used, as test.clock.diagnostics.
                    case "alt.function4":
                        {
                            byte function4 = Convert.ToByte(extractor.get(key));
                            binary_config.Set("test.clock.diagnostics", ((function4 >> 7) & 0x1) == 1);
                            continue;
                        }
                    // Bits 4, 5 and 3 become flags; the top two bits give gps.constellation, with
                    // 0 and 3 both read as 3. config_to_binary writes 1 as 0x40, 2 as 0x80 and
                    // anything else as 0, which reads back as 3.
                    case "alt.switch3":
                        {
                            switch3 = Convert.ToByte(extractor.get(key));
                            binary_config.Set("config.disable_serial_config", (switch3 & 0x10) == 0x10);
                            binary_config.Set("gps.disable", (switch3 & 0x20) == 0x20);
                            binary_config.Set("serial.9bit.1", (switch3 & 0x08) != 0);

                            switch (switch3 >> 6)
                            {
                                case 0:
                                    binary_config.Set("gps.constellation", 3);
                                    break;
                                case 1:
                                    binary_config.Set("gps.constellation", 1);
                                    break;
                                case 2:
                                    binary_config.Set("gps.constellation", 2);
                                    break;
                                case 3:
                                    binary_config.Set("gps.constellation", 3);
                                    break;
                            }

                            continue;
                        }
                    case "alt.switch4":
                        {
                            // Ignore
                            Convert.ToByte(extractor.get(key));

                            continue;
                        }
                    // build and release feed the version string and the feature check after the
                    // loop; they exist only in the current layout, so a legacy block leaves them
                    // at 0.
                    case "alt.build":
                        {
                            build = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    case "alt.release":
                        {
                            release = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    // gpsVariant 0 or 0xFF means no GPS version string, and 99 is the only value
                    // that keeps gps.constellation in the result.
                    case "alt.gps_variant":
                        {
                            gpsVariant = Convert.ToByte(extractor.get(key));
                            continue;
                        }
                    case "alt.gps_version":
                        {
                            gpsVersionRaw = Convert.ToUInt16(extractor.get(key));
                            continue;
                        }
                    // The register bytes are expanded by T1E1Regs into their own elements and
                    // merged into the set; config_to_binary later reloads the stored bytes,
                    // applies the set to them and writes them back.
                    case "alt.t1e1.regs":
                        {
                            // registers to snmp elements
                            T1E1Regs regs = new T1E1Regs();
                            binary_config.Set(regs.from_registers((byte[])extractor.get(key)), false);
                            continue;
                        }       
                    // The byte indexes clockAccuracyNs; 20 or above, including the default 0xFF,
                    // gives threshold 0. Example: 3 gives 100, and InaccuracyToAccuracy(100)
                    // returns 3 again on write.
                    case "alt.quality_threshold":
                        {
                            byte quality = Convert.ToByte(extractor.get(key));
                            if (quality < clockAccuracyNs.Length)
                            {
                                binary_config.Set("clock.inaccuracy_threshold", clockAccuracyNs[quality]);
                            }
                            else
                            {
                                binary_config.Set("clock.inaccuracy_threshold", 0); // Never suppress
                            }

                            continue;
                        }
                    // Ten bits of the 16-bit field are moved to new positions in a 32-bit mask and
                    // every other bit is forced to 1. Example: the default 0xFFFF gives 0xC00003FC
                    // before the final OR and 0xFFFFFFFF after it. config_to_binary performs the
                    // inverse moves.
                    case "alt.suppressible_outputs":
                        {
                            uint importedOutputSuppressionByte = Convert.ToUInt16(extractor.get(key));
                            // BYTE swap with masking because the application used the RCM Register to 
                            // store a list of configurable output items
                            uint externConf = 0;
                            externConf = (importedOutputSuppressionByte & 0xC000) << 16;
                            // Bits 8-9 go to 2-3, bits 12-13 to 4-5, bits 6-7 stay put, bits 10-11
                            // go to 8-9 and bits 14-15 went to 30-31 on the line above.
                            externConf |= (importedOutputSuppressionByte & 0x300) >> 6;
                            externConf |= (importedOutputSuppressionByte & 0x3000) >> 8;
                            externConf |= importedOutputSuppressionByte & 0xC0;
                            externConf |= (importedOutputSuppressionByte & 0xC00) >> 2;
                            // 0x3FFFFC03 covers every bit the moves above cannot set (0, 1 and 10
                            // to 29), so those always report as 1.
                            externConf |= 0x3FFFFC03;
                            binary_config.Set("output.suppressible_outputs", externConf);
                            continue;
                        }
                    default:
                        {
                            continue;
                        }
                }
            }

            // handle offset sign issues
            binary_config.Set("localtime.lst_offset", (int)((lstOffset & 0x80000000) != 0 ? (uint)(-(int)(lstOffset & 0x7FFFFFFF)) : lstOffset));
            // Bit 31 is the sign recorded in the loop: when set, the magnitude in the low 31 bits
            // is negated, otherwise the minute count is used as is, giving signed minutes. The
            // field defaults (sign 0, hours 12 and 13) give 720 and 780.
            binary_config.Set("localtime.ldt_offset", (int)((ldtOffset & 0x80000000) != 0 ? (uint)(-(int)(ldtOffset & 0x7FFFFFFF)) : ldtOffset));
            // The stored holdoff is scaled by 10 for the set; config_to_binary divides by 10
            // before splitting it into bytes.
            binary_config.Set("clock.sync_alarm_holdoff", holdoff * 10);

	        // Chooses between two alternative features: when true, the inaccuracy threshold and
	        // suppressible outputs are kept and suppress_outputs_when_out_of_sync is removed; when
	        // false, the reverse. Only the full new-style version branch can set it.
	        bool INACC_SUPPRESSIONS = false;

            // Blocks of at least 412 bytes carry build, release and GPS fields; shorter ones get a
            // version built from the host version bytes alone.
            if (binary.Length >= 412)
            {
                isDHardware = false;

                // A host E-version above 240 selects the newer numbering; 242 or more together
                // with build 25 or more gives the full version string, anything else the short
                // form.
                if (hostEVersion > 240)
                {
                    if (hostEVersion >= 242 && build >= 25)
                    {
			            // Format letter
			            char code = 'r';
			            // The top two release bits give a letter: 0x00 r, 0x40 p, 0x80 b, 0xC0 a.
			            switch (release & 0xC0)
			            {
			            case 0x80:
				            code = 'b';
				            break;
			            case 0x40:
				            code = 'p';
				            break;
			            case 0xC0:
				            code = 'a';
				            break;
			            }

			            // Example: hostEVersion 0xF3, build 30, release 0x85 gives F3.30b5 (letter
			            // b from 0x80, suffix 5 from the low six bits); a suffix of 0 is left off.
			            version = string.Format("{0:X2}.{1:D2}{2}", hostEVersion, build, code);
			            if ((release & 0x3F) > 0)
			            {
				            version += string.Format("{0}", release & 0x3F);
			            }

                        // Variant 0 or 0xFF means no GPS version. Otherwise the variant byte is
                        // printed as a character followed by the high and low bytes of the version
                        // word, so variant 65 with version 0x0102 gives A1.02.
                        switch (gpsVariant)
                        {
                            case 0:
                            case 0xff:
                                break;
                            default:
                                // GPS variant is a letter
                                gpsVersion = string.Format("{0}{1}.{2:D2}", (char)gpsVariant, gpsVersionRaw >> 8, gpsVersionRaw & 0xFF);
                                break;
                        }

			            // Packs the low nibble of hostEVersion (bits 24-27), build (bits 16-23),
			            // the letter code (bits 8-15) and the release suffix (bits 0-5) into one
			            // number, so versions compare in that priority. Example: F3.30b5 packs to
			            // (3 << 24) | (30 << 16) | ('b' << 8) | 5 = 52322821.
			            if ((uint)((hostEVersion & 0x0F) << 24 | build << 16 | code << 8 | (release & 0x3F)) >= 35221555)
			            {
				            INACC_SUPPRESSIONS = true;
			            }
                    }
                    else
                    {
                        // Obsolete revisions
                        version = string.Format("{0:X2}.{1:D2}", hostEVersion, build);
                    }
                }
                else if (hostVersion == 0x44 || hostVersion == 0x45)
                {
                    // D or E hardware
		            isDHardware = true;

                    // Without the long-form fields, the version is only the hardware letter
                    // followed by .unknown.
                    version = string.Format("{0}.unknown", (char)hostVersion);
                }
            }
            else if (hostEVersion > 240)
            {
                // Short block: the E-version is printed as two hex digits with .00, so 0xF3 gives
                // F3.00.
                version = string.Format("{0:X2}.00", hostEVersion);
            }
            else if (hostVersion == 0x44 || hostVersion == 0x45)
            {
                // D or E hardware
		        isDHardware = true;
                // Short block on D or E hardware: the hardware letter, the E-version in hex and
                // .00, so D with 0x12 gives D12.00.
                version = string.Format("{0}{1:X2}.00", (char)hostVersion, hostEVersion);
            }

	        if (!INACC_SUPPRESSIONS)
	        {
                binary_config.Remove("clock.inaccuracy_threshold");
                binary_config.Remove("output.suppressible_outputs");
	        }
	        else
	        {
                binary_config.Remove("clock.suppress_outputs_when_out_of_sync");
	        }

            // Reset on every parse so a value from an earlier block does not carry over; the chain
            // below sets it again for the dual-supply kinds.
            hasDualSupplies = false;

            isTTM = false;
            // The unit-kind byte settles TTM, N1 and OTCCM300 directly and marks all three as
            // TTM-type; every other unit is identified from function bits in this order, so the
            // earliest match wins. Example: function3 0x0A gives TCG02G with dual supplies, and
            // function1 0x20 with function2 0x01 gives TCG02E_T1E1, or the G form when function3
            // bit 3 is set.
            if ((UnitKind)unitKind == UnitKind.TTM)
            {
                isTTM = true;
                detectedUnitKind = UnitKind.TTM;
            }
            else if ((UnitKind)unitKind == UnitKind.N1)
            {
                isTTM = true;
                detectedUnitKind = UnitKind.N1;
            }
            else if ((UnitKind)unitKind == UnitKind.OTCCM300)
            {
                isTTM = true;
                detectedUnitKind = UnitKind.OTCCM300;
            }
            else if ((function3 & 0x02) == 0x02)
            {
                detectedUnitKind = (function3 & 0x08) == 0x08 ? UnitKind.TCG02G : UnitKind.TCG02E;
                hasDualSupplies = true;
            }
            else if ((function2 & 0x10) == 0x10)
            {
                detectedUnitKind = UnitKind.TCG08E;
            }
            else if ((function1 & 0x20) == 0x20)
            {
                // Bit 5 of function1 covers the dual-supply CM400, T1E1 and MPH variants;
                // function2 bits 1 and 0 choose between them.
                hasDualSupplies = true;
                if ((function2 & 0x02) == 0x02)
                {
                    detectedUnitKind = UnitKind.OTCCM400;
                }
                else if ((function2 & 0x1) == 1)
                {
                    detectedUnitKind = (function3 & 0x08) == 0x08 ? UnitKind.TCG02G_T1E1 : UnitKind.TCG02E_T1E1;
                }
                else
                {
                    detectedUnitKind = (function3 & 0x08) == 0x08 ? UnitKind.TCG02G_MPH : UnitKind.TCG02E_MPH;
                }
            }
            else if ((function2 & 0x02) == 0x02)
            {
                detectedUnitKind = UnitKind.OTCCM200;
            }
            else
            {
                detectedUnitKind = (function3 & 0x08) == 0x08 ? UnitKind.TCG01G : UnitKind.TCG01E;
            }

            // Applied after detection, so D or E hardware drops the power keys below whatever kind
            // was found.
            if (isDHardware)
            {
                hasDualSupplies = false;
            }
	
 	        // Both power keys are removed for single-supply units so the result offers no
 	        // power-alarm settings for them.
 	        if (!hasDualSupplies)
	        {
		        // clear out the objects used for dual supplies
                if (binary_config.ContainsKey("alarms.suppress.power"))
                {
                    binary_config.Remove("alarms.suppress.power");
                }
                if (binary_config.ContainsKey("alarms.delay.power"))
                {
                    binary_config.Remove("alarms.delay.power");
                }
	        }

            // Keys are copied to a list first so the set is not changed while its own key
            // collection is being enumerated.
            if (!wants_ptp)
            {
                foreach (string key in binary_config.Keys.Where(x => x.StartsWith("ptp.")).ToList())
                {
                    binary_config.Remove(key);
                }
            }
            if (!wants_ntp)
            {
                foreach (string key in binary_config.Keys.Where(x => x.StartsWith("ntp.")).ToList())
                {
                    binary_config.Remove(key);
                }
            }            
            // gps.constellation survives only for GPS variant 99.
            if (gpsVariant != 99 && binary_config.ContainsKey("gps.constellation"))
            {
                binary_config.Remove("gps.constellation");
            }

            
            // Some options are hidden when this class is compiled into an assembly whose full name
            // starts with the prefix tested here.
            if (typeof(RCMTranslator).Assembly.FullName.StartsWith("ConfigToolII"))
            {
                // Remove unsupported configurable options
                if (binary_config.ContainsKey("gps.disable"))
                {
                    binary_config.Remove("gps.disable");
                }
                if (binary_config.ContainsKey("gps.constellation"))
                {
                    binary_config.Remove("gps.constellation");
                }
                if (binary_config.ContainsKey("config.disable_serial_config"))
                {
                    binary_config.Remove("config.disable_serial_config");
                }
            }


            // configuration of the outputs
            for (int ocnt = 1; ocnt <= 3; ocnt++ )
            {
	            // o is the output number published in the set, while i below indexes the raw pulse
	            // bytes; they differ only for TTM-type units, whose binary output 3 is published
	            // as output 1 and whose binary output 1 is skipped. The pulse duration of binary
	            // output 3 is copied to output 1 for the same reason.
	            int o = ocnt;

                byte config = 0;

                if(isTTM)
                {
                    if(o == 1)
                    {
                        continue;
                    }
                    else if(o == 3)
                    {
                        uint d = binary_config[string.Format("output.pulse.duration.{0}", 3)].UInt32;

                        binary_config.Set(string.Format("output.pulse.duration.{0}", 1), d);

                        o = 1;
                    }
                }

                // i always follows the binary position ocnt, so mask, type row and pulse bytes
                // come from the binary output even when o was remapped.
                int i = ocnt - 1;
                if (ocnt == 3)
                {
                    // Binary output 3 keeps its invert flag in bit 0 of outputConfig; outputs 1
                    // and 2 keep it as bit 7 of the day byte, where a set bit means not inverted.
                    binary_config.Set(string.Format("output.invert.{0}", o), (outputConfig & 0x01) == 0x01);
                }
                else
                {
                    binary_config.Set(string.Format("output.invert.{0}", o), !((pulse[i].day & 0x80) == 0x80));
                }
	
                // Searches the output's row for the first pattern equal to its masked bits, and
                // the loop counter becomes the type. Example with the default output_config 0x5E:
                // output 1 masks to 0x04 (type 0), output 2 to 0x48 (type 1) and output 3 to 0x10
                // (type 0).
                for (config = 0; config < 4; config++)
                {
                    if ((outputConfig & outputConfigMask[i]) == outputConfigType[i,config])
                    {
                        break;
                    }
                }

                // A pattern that matches no column leaves config at 4 after the loop, which is
                // replaced by type 0.
                if (config == 4)
                {
                    // error default, should turn off output
                    config = 0;
                }

                binary_config.Set(string.Format("output.type.{0}", o), config);

                // The first time unit, from day down to second, whose bit 6 is clear becomes the
                // frequency field, and the offset is built from the finer units in hundredths of a
                // second. Example: day 0x01, hour 2, minute 30, second 0, hundredth 0 gives
                // frequency base 0, frequency 1 and offset 2*360000 + 30*6000 = 900000.
                if ((pulse[i].day & 0x40) != 0x40)
                {
                    // day field
                    binary_config.Set(string.Format("output.pulse.frequency_base.{0}", o), (byte)0);
                    // Bit 7 of day is the invert flag and bit 6 was just tested clear, so the low
                    // seven bits are the frequency.
                    binary_config.Set(string.Format("output.pulse.frequency.{0}", o), (uint)(pulse[i].day & 0x7F));								
                    binary_config.Set(string.Format("output.pulse.offset.{0}", o), (uint)((pulse[i].hour * 100 * 60 * 60) + 
                                                                                          (pulse[i].minute * 100 * 60) + 
                                                                                          (pulse[i].second * 100) + 
                                                                                          pulse[i].hundredth)
                        );
                }
                else if ((pulse[i].hour & 0x40) != 0x40)
                {
                    // hour field
                    binary_config.Set(string.Format("output.pulse.frequency_base.{0}", o), (byte)1);
                    // Hour field: the offset counts minutes, seconds and hundredths. Example: hour
                    // 4, minute 0, second 15, hundredth 0 gives base 1, frequency 4 and offset
                    // 1500.
                    binary_config.Set(string.Format("output.pulse.frequency.{0}", o), (uint)pulse[i].hour);
                    binary_config.Set(string.Format("output.pulse.offset.{0}", o), (uint)((pulse[i].minute * 100 * 60) + 
                                                                                          (pulse[i].second * 100) + 
                                                                                          pulse[i].hundredth)
                        );
                }
                else if ((pulse[i].minute & 0x40) != 0x40)
                {
                    // minute field
                    binary_config.Set(string.Format("output.pulse.frequency_base.{0}", o), (byte)2);
                    binary_config.Set(string.Format("output.pulse.frequency.{0}", o), (uint)pulse[i].minute);
                    binary_config.Set(string.Format("output.pulse.offset.{0}", o), (uint)((pulse[i].second * 100) + 
                                                                                          pulse[i].hundredth)
                        );
                }
                else if ((pulse[i].second & 0x40) != 0x40)
                {
                    // second field
                    binary_config.Set(string.Format("output.pulse.frequency_base.{0}", o),(byte)3);
                    // Second field: the default pulse bytes (day, hour and minute 0xFF, second 1,
                    // hundredth 0) land here as base 3, frequency 1, offset 0.
                    binary_config.Set(string.Format("output.pulse.frequency.{0}", o), (uint)pulse[i].second);
                    binary_config.Set(string.Format("output.pulse.offset.{0}", o), (uint)pulse[i].hundredth);
                }
                else
                {
                    // All four fields flagged: reported as base 3 with frequency 1000, offset 0
                    // and duration 1; convert_pulse_spec turns base 3 with frequency 1000 back
                    // into all-0xFF bytes.
                    binary_config.Set(string.Format("output.pulse.frequency_base.{0}", o), (byte)3);
                    binary_config.Set(string.Format("output.pulse.frequency.{0}", o), (uint)0x3E8);
                    binary_config.Set(string.Format("output.pulse.offset.{0}", o), (uint)0);
                    binary_config.Set(string.Format("output.pulse.duration.{0}", o), (uint)1);
                }			    
            }

            // TTM-type units get no version string, a mobile-GPS flag from function2 bit 5, no
            // 9-bit serial key and a plug-in type from the top two bits of switch2.
            if (isTTM)
            {
		        // A null version later selects the short snmp.sysDescr form and keeps host.version
		        // out of the set.
		        version = null;

                binary_config.Set("gps.mobile_gps", (function2 & 0x20) == 0x20);

                binary_config.Remove("serial.9bit.1");

                switch (switch2 & 192)
                {
                    case 0:
                        binary_config.Set("output.plugin.type.1", (uint)12); // FO1
                        break;
                    case 64:
                        binary_config.Set("output.plugin.type.1", (uint)13); // FO2
                        break;
                    case 128:
                        binary_config.Set("output.plugin.type.1", (uint)4); // RS422
                        break;
                    case 192:
                        binary_config.Set("output.plugin.type.1", (uint)0); // No plugin
                        break;
                }
            }
            else
            {
                // Non-TTM units publish the version and GPS version strings and copy
                // host.serial_number to system.clock_serial_number.
                binary_config.Set("host.version", version);
	            if (gpsVersion != null)
	            {
                    binary_config.Set("gps.version", gpsVersion);
	            }

                binary_config.Set("system.clock_serial_number", binary_config.Get("host.serial_number").String);

                // This edits the instance's own catalogue, so for the rest of this translator's
                // life gps.mobile_gps is an unknown key: set_access marks it ReadOnly and
                // config_to_binary no longer skips it as read-only.
                objects.Remove("gps.mobile_gps"); // added for TEPTP to fix the configtool refresh
            }
            
            // host.kind is the numeric UnitKind; writing it back through config_to_binary rewrites
            // the function bits that produced it.
            binary_config.Set("host.kind", (uint)detectedUnitKind);

            if (detectedUnitKind == UnitKind.TTM)
            {
		        // often set to FFFF for TTM
                binary_config.Remove("host.serial_number");
            }

            // The 9-bit serial option is dropped for D or E hardware and for versions below the
            // threshold as converted by version_to_uint32.
            if (isDHardware || Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(version) < 35192832)
            {
                binary_config.Remove("serial.9bit.1");
            }

            // With function1 bit 0 (BPA) set, baud and parity come from the low nibble of the BPA
            // flag byte. Example: flag 0x07 gives baud code 3 and parity 1.
            if ((function1 & 0x01) == 0x01)
            {
                // get serial from old location			
                binary_config.Set("serial.baud_rate.1",(byte)(serialBpaFlag & 0x03));
                binary_config.Set("serial.parity.1",(byte)((serialBpaFlag & 0x0C) >> 2));
                binary_config.Remove("serial.9bit.1");
            }
            else if ((function1 & 0x01) == 0x00)
            {
                // The newer byte is used only for non-TTM units on current-layout blocks and not
                // on D or E hardware; in every other case no baud or parity key is set here.
                if (!isTTM && hasSerialConfig && !isDHardware)
                {
                    // get serial from new location
                    switch (serialConfigFlags & 0x3F) // unshifted
                    {
                        // The low six bits are one-hot: bit n set gives baud code n, so 8 (the
                        // default) gives 3 and 32 gives 5; any other pattern sets no baud key.
                        case 1:
                            // 300
                            binary_config.Set("serial.baud_rate.1", (byte)0);
                            break; // break from switch
                        case 2:
                            // 600
                            binary_config.Set("serial.baud_rate.1", (byte)1);
                            break; // break from switch
                        case 4:
                            binary_config.Set("serial.baud_rate.1", (byte)2);
                            break; // break from switch
                        case 8:
                            binary_config.Set("serial.baud_rate.1", (byte)3);
                            break; // break from switch
                        case 16:
                            binary_config.Set("serial.baud_rate.1", (byte)4);
                            break; // break from switch
                        case 32:
                            // 57600
                            binary_config.Set("serial.baud_rate.1", (byte)5);
                            break; // break from switch
                        default:
                            break; // break from switch
                    }

                    // The top two bits give the parity code: 0 and 1 both give 0, 2 gives 2 and 3
                    // gives 1, matching config_to_binary, which writes parity 1 as 0xC0 and parity
                    // 2 as 0x80.
                    switch (serialConfigFlags >> 6)
                    {
                        case 0:
                            // no-parity
                            binary_config.Set("serial.parity.1", (byte)0);
                            break;
                        case 1:
                            binary_config.Set("serial.parity.1", (byte)0);
                            break;
                        case 2:
                            binary_config.Set("serial.parity.1", (byte)2);
                            break;
                        case 3:
                            binary_config.Set("serial.parity.1", (byte)1);
                            break;
                    }
                }
            }

            // j is the next free subscription slot. Queued destinations fill slots from 1 in queue
            // order, and the loop after this one fills the remaining slots up to 7.
            int j = 1;

            foreach (Tuple<int, IPAddress> trap in snmpTraps)
            {
                if (BitConverter.ToUInt32(trap.Item2.GetAddressBytes(), 0) != 0)
                {
                    
                    binary_config.Set(string.Format("subscription.type.{0}", j), Convert.ToUInt32(trap.Item1));
                    binary_config.Set(string.Format("subscription.ipv4_address.{0}", j), trap.Item2);
                    binary_config.Set(string.Format("subscription.security_name.{0}", j), "");
                    binary_config.Set(string.Format("subscription.mask.{0}", j), uint.MaxValue);
                    ++j;
                }
            }

            // Placeholders use type 128 and IPAddress.Any; config_to_binary writes nothing for
            // them because their address is zero.
            for (; j <= 7; ++j)
            {
                binary_config.Set(string.Format("subscription.type.{0}", j), 128u);
                binary_config.Set(string.Format("subscription.ipv4_address.{0}", j), IPAddress.Any);
                binary_config.Set(string.Format("subscription.security_name.{0}", j), "");
                binary_config.Set(string.Format("subscription.mask.{0}", j), uint.MaxValue);
            }

            // Read straight from the block for use in snmp.sysDescr.
            string systemVersion = (string)extractor.get("system.version");

		    // next lets add in explicit dependencies for StrSysDescr and StrSysUpTime

            if (version != null && !isTTM)
            {
                // snmp.sysDescr is the display name followed by the bracketed version, system
                // version and, when present, GPS version, e.g. CM400/P2 [F3.30b5, system version,
                // A1.02]; TTM-type units and blocks without a version get only the name and the
                // system version.
                if (gpsVersion != null)
                {
                    binary_config.Set("snmp.sysDescr", string.Format("{0} [{1}, {2}, {3}]", unitKindStr, version, systemVersion, gpsVersion));
                    binary_config.Set("gps.version", gpsVersion);
                }
                else
                {
                    binary_config.Set("snmp.sysDescr", string.Format("{0} [{1}, {2}]", unitKindStr, version, systemVersion));
                }
            }
            else
            {
                binary_config.Set("snmp.sysDescr", string.Format("{0} [{1}]", unitKindStr, systemVersion));
            }
            
            // Fixed values for keys with no field in the block; they are catalogued as passive or
            // read-only, or not at all, so set_access marks most of them ReadOnly.
            binary_config.Set("user.own.group", 1);
            binary_config.Set("system.product_code", "");
            binary_config.Set("system.restart", (uint)0);
            binary_config.Set("user.own.permissions", new byte[0]);
            binary_config.Set("user.own.must_change_password", false);
            binary_config.Set("user.own.supervisor", false);
            binary_config.Set("user.own.name", "user");
            binary_config.Set("system.protocol_version", 1);
            binary_config.Set("system.is_ttm", isTTM);

            // Bit 7 of function2 forces MaxSats to 0; otherwise gps.sat_count.max is used when
            // present, else 14.
            if ((function2 & 0x80) == 0x80)
            {
                // force max sats zero - no gps module
                binary_config.Set("MaxSats", 0);
            }
            else
            {
                if (binary_config.ContainsKey("gps.sat_count.max"))
                {
                    binary_config.Set("MaxSats", binary_config["gps.sat_count.max"].Int32);
                }
                else
                {
                    binary_config.Set("MaxSats", 14);
                }
            }

            // ro-ness
            binary_config.SetAccess("MaxSats", SnmpElement.AccessType.ReadOnly);


            // Port designator strings depend only on isTTM and the detected kind; the third port
            // differs for the MPH and T1E1 variants.
            if (isTTM)
            {
                binary_config.Set("output.port_designator.1", "A");
                binary_config.Set("output.port_designator.2", "B");
            }
            else
            {
                binary_config.Set("output.port_designator.1", "P2");
                binary_config.Set("output.port_designator.2", "P3");

                switch (detectedUnitKind)
                {
                    case UnitKind.TCG02E_MPH:
                    case UnitKind.TCG02G_MPH:
                        binary_config.Set("output.port_designator.3", "P11");
                        break;
                    case UnitKind.TCG02E_T1E1:
                    case UnitKind.TCG02G_T1E1:
                        binary_config.Set("output.port_designator.3", "P9");
                        break;
                    default:
                        binary_config.Set("output.port_designator.3", "P4 (Pin1)");
                        break;
                }
            }
     
            // Access is assigned last, so every key set above, including derived ones, is stamped
            // from the catalogue in one pass.
            set_access(binary_config);

            return binary_config;
        }

        /// <summary>
        /// Appends a dot and the index: indexed_key("alt.syslog.destination.ipv4", 2) gives
        /// alt.syslog.destination.ipv4.2.
        /// </summary>
        public string indexed_key(string key, int index)
        {
	        return string.Format("{0}.{1}", key, index);
        }

        /// <summary>
        /// Sets the bit when the element is true and clears it otherwise, returning the new flags;
        /// callers cast the result back to the byte or ushort it came from. Example: flags 0x81
        /// with flag 0x08 and a true element gives 0x89.
        /// </summary>
        public uint apply_flag(SnmpElement elt, uint flags, uint flag)
        {
	        if(elt.Bool)
	        {
		        flags |= flag;
	        }
	        else
	        {
		        flags &= ~flag;
	        }
	        return flags;
        }

        // convert from a input clk pulse set, defined by:
        // freqBase x freq x offset
        // to 
        // d h m s c
        // d h m s 
        // d h m
        // d h
        // d
        // also note that the input values aren't checked for validity

        class OldPulseSpec 
        {
            /// <summary>
            /// Pulse timing bytes in the block's format, built by convert_pulse_spec. Fields
            /// coarser than the frequency field stay 0xFF, which has bit 6 set, so the decoder in
            /// binary_to_config skips them and stops at the frequency field.
            /// </summary>
            public byte day = 0xff;
            public byte hour = 0xff;
            public byte minute = 0xff;
            public byte second = 0xff;
            public byte hundredth = 0;
        
            /// <summary>
            /// freqBase picks how many leading fields start at 0xFF: base 0 leaves all at 0, base 1
            /// marks day, base 2 day and hour, base 3 day, hour and minute. The finer fields start
            /// at 0 and are then filled from the offset.
            /// </summary>
            public OldPulseSpec(byte freqBase)
            {
	            // this expresses all possible pulse combinations
	            day =    (freqBase >= 1 ? (byte) 0xff : (byte) 0);
	            hour =   (freqBase >= 2 ? (byte) 0xff : (byte) 0);
	            minute = (freqBase >= 3 ? (byte) 0xff : (byte) 0);
                second = (freqBase >= 4 ? (byte) 0xff : (byte) 0);
                hundredth = (freqBase >= 5 ? (byte) 0xff : (byte) 0);
            }
        }

        /// <summary>
        /// Reverse of the output decoding in binary_to_config: the frequency goes into the field
        /// named by freqBase after clamping, the interval between pulses in hundredths of a second
        /// follows from it, and the offset, capped at one interval minus one, is split into
        /// hundredths, seconds, minutes and hours. Example: base 0, frequency 1, offset 900000
        /// gives day 1, hour 2, minute 30, second 0, hundredth 0.
        /// </summary>
        private OldPulseSpec convert_pulse_spec(byte freqBase, uint freq, uint off)
        {
            OldPulseSpec ops = new OldPulseSpec(freqBase);

            uint interval = 0;

            switch(freqBase)
            {
                // Day base: frequency clamped to 1..24, interval 8640000 divided by it. freq is
                // narrowed to a byte before clamping, so only its low eight bits count.
                case 0:
                // stick days and hours where they belong
                ops.day = (byte) freq;
                if (ops.day > 24)
                {
                    ops.day = 24;
                }
                if (ops.day < 1)
                {
                    ops.day = 1;
                }

                // day interval
                interval = (uint) (100*60*60*24)/ops.day;

                break;
                // Hour base: frequency clamped to 1..60, interval 360000 divided by it; frequency
                // 4 gives 90000.
                case 1:
                // hour interval
                ops.hour = (byte) freq;
                if (ops.hour > 60)
                {
                    ops.hour = 60;
                }
                if (ops.hour < 1)
                {
                    ops.hour = 1;
                }

                interval = (uint)(100*60*60)/ops.hour;

                break;
                // Minute base: frequency clamped to 1..60, interval 6000 divided by it.
                case 2:
                // minute interval
                // seconds relative to the start of the hour...
                ops.minute = (byte) freq;
                if (ops.minute > 60)
                {
                    ops.minute = 60;
                }
                if (ops.minute < 1)
                {
                    ops.minute = 1;
                }

                interval = (uint)(100*60)/ops.minute;

                break;
                // Second base: 1000 is a special frequency stored as second 0xFF with a
                // one-hundredth interval, which forces the offset to 0; other values are clamped
                // to 1..50 and divide 100.
                case 3:
                // sec interval...
                if (freq == 1000)
                {
                    ops.second = (byte) 0xff;

                    interval = 1;
                }
                else
                {
                    ops.second = (byte) freq;
                    if (ops.second > 50)
                    {
                        ops.second = 50;
                    }

                    if (ops.second < 1)
                    {
                        ops.second = 1;
                    }

                    interval = (uint)100/ops.second;
                }

                break;
            }

            // calculate a proper offset
            uint ofs = interval-1;
            // The offset cannot reach a full interval. Example: hour base with frequency 4 has
            // interval 90000, so any offset above 89999 is cut to 89999.
            if (off < ofs)
            {
                ofs = off;
            }

            // ofs is now in centiseconds

            if (ofs > 0)
            {
                // Peels the offset into units: hundredths are the remainder by 100, seconds by 60,
                // minutes by 60 and hours by 24, each step running only while something is left.
                // Example: 1500 gives hundredth 0 and second 15, then stops.
                uint lofs = ofs;
                ofs /= 100;

                lofs -= ofs*100;

                ops.hundredth = (byte)lofs;

                if (ofs > 0)
                {
                    lofs = ofs;
                    ofs /= 60;

                    lofs -= ofs*60;

                    ops.second = (byte) lofs;

                    if (ofs > 0)
                    {
                        lofs = ofs;
                        ofs /= 60;

                        lofs -= ofs*60;

                        ops.minute = (byte) lofs;

                        if (ofs > 0)   
                        {
                            lofs = ofs;
                            ofs /= 24;

                            lofs -= ofs*24;

                            ops.hour = (byte) lofs;
                        }
                    }
                }
            }

            return ops;
        }

        /// <summary>
        /// Returns a copy of the block with every field that has a default rewritten to it; fields
        /// with a null default, such as unit kind, identity and version bytes, keep the input's
        /// values, and the input array is not changed.
        /// </summary>
        public byte[] default_config(byte[] input)
        {
            byte[] src = new byte[input.Length];
	        Array.Copy(input, src, input.Length);
            ConfigAccessor converter = new ConfigAccessor(src, legacy);
            converter.defaults();
            return src;
        } 

        /// <summary>
        /// Converts a log2 interval code to a plain count: 127 gives 0, negative codes give 1, 0 to
        /// 14 give two to that power and 15 or more give 65535. Example: 3 gives 8.
        /// </summary>
        public static UInt16 log_to_interval(Int32 v)
        {
	        if(v == 127)
	        {
		        v = 0;
	        }
	        else if(v < 0)
	        {
		        v = 1;
	        }
	        else if(v < 15)
	        {
		        v = (1 << v);
	        }
	        else
	        {
		        v = 65535;
	        }
	        return (UInt16) v;
        }

        /// <summary>
        /// Inverse of log_to_interval for small values: 0 gives 127, a negative input has 65535
        /// added first, and otherwise the result is the exponent 0..6 whose power of two is closest
        /// to the input, the lower one winning ties. Example: 10 gives 3 (8 is 2 away, 16 is 6
        /// away), 12 also gives 3, and anything from 64 up gives 6.
        /// </summary>
        public static Int32 interval_to_log(Int32 input)
        {
            if(input == 0)
            {
                return 127;
            }
            else if(input < 0)
            {
                input += UInt16.MaxValue;
            }

	        // we construct 2^i
	        // determine similarity with input
	        // the lesser the difference the better

	        Int32 i = 0;
	        Int32 G = 0;
	        Int32 dG = Int32.MaxValue;
	        for(i = 0; i < 7; i++)
	        {
		        Int32 d = (1 << i) - input;
		        if(d < 0)
		        {
			        d = -d;
		        }
		        if(d < dG)
		        {
			        dG = d;
			        G = i;
		        }
	        }
	        return G;
        }
        
        /// <summary>
        /// Writes a set of changes into a copy of the block and returns that copy; the input array
        /// is left as it was and null input gives null. The input is parsed first so grouped keys
        /// (security, subscriptions, serial, pulse timing, DST rules) combine with the unchanged
        /// values of their partners, directly mapped ReadWrite fields are written next, and the
        /// packed flag bytes are rebuilt from the remaining keys. For TTM-type units the caller's
        /// set is changed in place by the duration swap below.
        /// </summary>
        public byte[] config_to_binary(byte[] input, SnmpSet config)
        {
            if (input == null) return null;

            byte[] src = new byte[input.Length];

            Array.Copy(input, src, input.Length);

            ConfigAccessor dest = new ConfigAccessor(src, legacy);

	        // make sure all of our fields are there
            SnmpSet current = binary_to_config(input);
            // current is the parsed original with the changes overlaid; grouped cases read every
            // partner key from it, so changing one key of a group repacks the whole group. Parsing
            // also refreshes isTTM and the other instance state used below.
            current.Set(config, false);

	        // The caller's durations 1 and 3 are exchanged before writing because binary output 3
	        // is published as output 1 for these units. Only non-zero values are put back, and
	        // they are marked ReadWrite so copy_to_binary writes them.
	        if(isTTM)
	        {
		        // TTM has the pulse duration setting inverted
		        Snmp.SnmpElement dd1, dd3;
		        uint d1 = 0, d3 = 0;
		        if(config.TryGetValue("output.pulse.duration.1", out dd1))
		        {
			        d1 = dd1.UInt32;
		        }
		        config.Remove("output.pulse.duration.1");
		        if(config.TryGetValue("output.pulse.duration.3", out dd3))
		        {
			        d3 = dd3.UInt32;
		        }
		        config.Remove("output.pulse.duration.3");
		        if(d3 != 0) config.Set("output.pulse.duration.1", d3, Snmp.SnmpElement.AccessType.ReadWrite);
		        if(d1 != 0) config.Set("output.pulse.duration.3", d1, Snmp.SnmpElement.AccessType.ReadWrite);
	        }
	 
            // Writes every field whose key is in config and whose element is ReadWrite, and
            // returns those keys so the switch below skips them; ReadOnly elements are silently
            // not written.
            List<string> handled = dest.copy_to_binary(config);

            // The packed bytes are read after the direct writes and kept in locals; the cases
            // below change individual bits, and all of them are written back together near the
            // end, so bits no key touches keep their stored values.
            byte ntpFlags = (byte) dest.get("alt.ntp.flags");

            byte ptpFlags = (byte) dest.get("alt.ptp.flags");
            byte ptpFlags2 = Convert.ToByte(dest.get("alt.ptp.flags_2"));

            byte function1 = (byte) dest.get("alt.function1");
            byte function2 = (byte) dest.get("alt.function2");
            byte function3 = Convert.ToByte(dest.get("alt.function3"));
            byte function4 = Convert.ToByte(dest.get("alt.function4"));

            ushort switch1 = (ushort) dest.get("alt.switch1");
            byte switch2 = (byte) dest.get("alt.switch2");
            byte switch3 = Convert.ToByte(dest.get("alt.switch3"));
            
            byte serialFlag = (byte) dest.get("alt.serial.bpa.flag");
            byte serialConfigFlags = Convert.ToByte(dest.get("alt.serial.config.flags"));
            byte outputConfig = (byte) dest.get("alt.output_config");
            byte securityFlags = Convert.ToByte(dest.get("alt.security.options"));
            
            // Next free syslog field (1..2) and SNMP trap field (1..5); each destination written
            // advances its counter.
            int syslog = 1;
	        int snmptrap = 1;
	        // Set when any subscription key is present; then every trap and syslog field not
	        // filled in this call is zeroed, so a partial subscription set drops the destinations
	        // it does not list.
	        bool clearRemainingDestinations = false;

	        // -1 means the key was not in config; the VLAN block after the loop fills a missing
	        // value from the block.
	        int vlanId = -1;
	        int vlanPriority = -1;


	        foreach (KeyValuePair<string, SnmpElement> value in config)
	        {
		        // Captured before the handled check because both are direct fields, which
		        // copy_to_binary has already written and added to handled.
		        if (value.Key == "eth.vlan.id") {
			        vlanId = (int) value.Value.UInt32;
		        }
		        if (value.Key == "eth.vlan.priority") {
			        vlanPriority = (int) value.Value.UInt32;
		        }
                // is it in the ones we've handled already
                if (handled.Contains(value.Key))
                {
                    continue;
                }

                // Read-only catalogue keys are never packed, even when present in config.
                if (objects.ContainsKey(value.Key) && objects[value.Key].readOnly)
                {
                    continue;
                }

		        // look to see if we have an index
		        // we need to split on that...
		        int idx = 0, outputIndex = 0;

		        // A numeric last segment is split off as the index. Example: output.type.3 gives
		        // name output.type and idx 3, while ntp.enable keeps its name with idx 0.
		        string name = value.Key;

                string[] keyParts = value.Key.Split('.');
                string indexText = keyParts[keyParts.Length-1];

		        if(!Int32.TryParse(indexText,out idx))
		        {
			        idx = 0;
		        }
		        else
		        {
			        name = name.Substring(0, name.Length - (indexText.Length+1));
		        }

                switch (name)
                {
                    // Clears every function bit that encodes a unit kind (function3 bits 1 and 3,
                    // function2 bits 0, 1, 2 and 4, function1 bits 4 and 5) and sets the ones for
                    // the requested kind, matching the detection chain in binary_to_config. TTM,
                    // N1 and OTCCM300 are recognised from the unit-kind byte instead, so their
                    // function bits stay clear. A continue inside the inner switch moves on to the
                    // next config entry.
                    case "host.kind":
                        {
				            // switch off and then on the required flags
                            function3 &= 0xF5;
                            function2 &= 0xE8;
                            function1 &= 0xCF;

                            switch ((UnitKind)value.Value.UInt32)
                            {
                                case UnitKind.TTM:
					            // dont touch any other bits!
                                    continue;
                                case UnitKind.TCG01E:
                                    continue;
                                case UnitKind.NTS:
                                    continue;
                                case UnitKind.OTCCM300:
                                    continue;
                                case UnitKind.TCG02E:
                                    function3 |= 0x02;
                                    continue;
                                case UnitKind.TCG01G:
                                    function3 |= 0x08;
                                    continue;
                                case UnitKind.TCG02G:
                                    function3 |= 0x0A;
                                    continue;
                                case UnitKind.TCG08E:
						            // special case
                                    function2 |= 0x10;
                                    continue;
                                case UnitKind.OTCCM400:
                                    // special case
                                    function1 |= 0x20;
                                    function2 |= 0x02;
                                    continue;
                                case UnitKind.TCG02E_T1E1:
                                    function1 |= 0x20;
                                    function2 |= 0x01;
                                    continue;
                                case UnitKind.TCG02G_T1E1:
                                    function1 |= 0x20;
                                    function2 |= 0x01;
                                    function3 |= 0x08;
                                    continue;
                                case UnitKind.TCG02E_MPH:
                                    function1 |= 0x20;
                                    continue;
                                case UnitKind.TCG02G_MPH:
                                    function1 |= 0x20;
                                    function3 |= 0x08;
                                    continue;
                                case UnitKind.OTCCM200:
                                    function2 |= 0x02;
                                    break;
                                default:
                                    break;
                            }
                            continue;
                        }
			    // The current password is copied raw into its field.
			    case "rcm.security.password.current":
				    dest.set("alt.security.password.current", value.Value.ByteArray);
				
				    // Done this
				    handled.Add(name);
				    break;
			    // Any of the three security keys rebuilds the enable and password-change bits from
			    // current, so a key missing from config keeps its existing value; the new password
			    // is written only when both bits end up set. All three keys are then marked
			    // handled so the group runs once.
			    case "rcm.security.password.new":
                    case "rcm.security.change":
                    case "rcm.security.enable":
                        {
                            bool security_enable = current["rcm.security.enable"].Bool;
                            bool password_change = current["rcm.security.change"].Bool ;

                            // just completely reset our security flags
                            securityFlags &= unchecked((byte)~(RCM_SECURITY_ENABLE | RCM_SECURITY_PASSWORD_CHANGE));

                            if (security_enable)
                            {
                                // always enable
                                securityFlags |= RCM_SECURITY_ENABLE;

                                if (password_change)
                                {
                                    securityFlags |= (RCM_SECURITY_ENABLE | RCM_SECURITY_PASSWORD_CHANGE);

                                    dest.set("alt.security.password.new", current["rcm.security.password.new"].ByteArray);

                                }
                            }

                            handled.Add("rcm.security.password.new");
                            handled.Add("rcm.security.change");
                            handled.Add("rcm.security.enable");
                            break;
                        }
                    // Enabling DHCP writes a zero address, the same condition binary_to_config
                    // reads as DHCP on; disabling leaves the address that was written directly.
                    case "ipv4.dhcp.enable":
                        {
                            if (value.Value.Bool)
                            {
                                dest.set("ipv4.address", new byte[4]);
                            }
                            
                            handled.Add(name);
                            
                            break;
                        }           
                    // Each slot is handled once, both of its keys being marked handled. Types 0,
                    // 1, 3 and 0x80 fill the next trap field while fewer than six have been used,
                    // types 0x87 and 7 fill the next of two syslog fields, and zero addresses,
                    // other types and overflow entries are not written. Slots are taken in
                    // config's enumeration order.
                    case "subscription.type":
                    case "subscription.ipv4_address":
                        {
                            clearRemainingDestinations = true;
                            if (BitConverter.ToUInt32(current[indexed_key("subscription.ipv4_address",idx)].ByteArray, 0) != 0)
                            {
                                switch (current[indexed_key("subscription.type", idx)].Int32)
                                {
                                    case 0:/* 0 = trap */
                                    case 1:/* 1 = inform */
                                    case 3:/* 3 = tap2 */
                                    case 0x80:/* 128 = ntp trap every request */
                                        if (snmptrap > 5) break;
                                        dest.set(indexed_key("alt.snmp.trap.destination.ipv4", snmptrap++), current[indexed_key("subscription.ipv4_address", idx)].ByteArray);
                                        break;

                                    case 0x87:/* 135 = syslog */
                                    case 0x07:/* 7 = te style syslog */
                                        if (syslog <= 2)
                                        {
                                            dest.set(indexed_key("alt.syslog.destination.ipv4", syslog++), current[indexed_key("subscription.ipv4_address", idx)].ByteArray);
                                        }
                                        break;
                                }
                            }
                            
                            handled.Add(indexed_key("subscription.type",idx));
                            handled.Add(indexed_key("subscription.ipv4_address", idx));
                            break;
                        } 
                    case "ntp.enable":
                        {
                            ntpFlags = (byte)apply_flag(value.Value,ntpFlags, RCM_NTP_ENABLE);
                            handled.Add(name);
                            break;
                        }   
                    case "ntp.md5_auth":
                        {
                            ntpFlags = (byte)apply_flag(value.Value,ntpFlags, RCM_NTP_USE_MD5);
                            handled.Add(name);
                            break;
                        }    
                    case "ntp.ignore_when_unsynced":
                        {
                            ntpFlags = (byte)apply_flag(value.Value,ntpFlags, RCM_NTP_SUPPRESS_NULL_TIMESTAMPS);
                            handled.Add(name);
                            break;
                        }     
                    case "ntp.key.value":
                        {
                            dest.set(indexed_key("alt.ntp.md5_key.value", idx), current[indexed_key("ntp.key.value", idx)].ByteArray);
                            handled.Add(indexed_key("ntp.key.value",idx));
                            break;
                        }    
                    // The PTP flag keys each own one bit of alt.ptp.flags or flags_2 and are
                    // written back through apply_flag; the extended bit is added afterwards when
                    // flags_2 ends up non-zero.
                    case "ptp.enable":
                        {
                            ptpFlags = (byte)apply_flag(value.Value, ptpFlags, RCM_PTP_ACTIVE);
                            handled.Add(name);
                            break;
                        }     
                    case "ptp.default.two_step":
                        {
                            ptpFlags = (byte)apply_flag(value.Value,ptpFlags, RCM_PTP_TWO_STEP);
                            handled.Add(name);
                            break;
                        }      
                    case "ptp.default.slave_only":
                        {
                            ptpFlags = (byte)apply_flag(value.Value, ptpFlags, RCM_PTP_SLAVE_ONLY);
                            handled.Add(name);
                            break;
                        }        
                    // Delay mechanism 2 sets the peer-to-peer bit and any other value clears it,
                    // the reverse of the decoding, where a set bit gives 2 and a clear one gives
                    // 1.
                    case "ptp.port.delay_mechanism":
                        {
                            if (value.Value.UInt32 == 2)
                                ptpFlags |= RCM_PTP_PEER_TO_PEER;
                            else
                                ptpFlags &= unchecked((byte)~RCM_PTP_PEER_TO_PEER);
                            handled.Add(value.Key);
                            break;
                        }    
                    // Transport 1 sets the layer-2 bit and any other value clears it; the decoder
                    // reads set as 1 and clear as 2.
                    case "ptp.port.transport":
                        {
                            if (value.Value.UInt32 == 1)
                                ptpFlags |= RCM_PTP_LAYER2;
                            else
                                ptpFlags &= unchecked((byte)~RCM_PTP_LAYER2);
                            handled.Add(value.Key);
                            break;
                        }     
                    case "ptp.default.pdelay_alt":
                        {
                            ptpFlags2 = (byte)apply_flag(value.Value, ptpFlags2, RCM_PTP_PDELAY_ALTERNATIVE);
                            handled.Add(value.Key);
                            break;
                        }     
                    case "ptp.tlv.localtime.require":
                        {
                            ptpFlags2 = (byte)apply_flag(value.Value, ptpFlags2, RCM_PTP_ALT_OFFSET_REQUIRE);
                            handled.Add(value.Key);
                            break;
                        }         
                    case "ptp.tlv.localtime.enable":
                        {
                            ptpFlags2 = (byte)apply_flag(value.Value, ptpFlags2, RCM_PTP_ALT_OFFSET_ENABLE);
                            handled.Add(value.Key);
                            break;
                        }      
                    case "ptp.tlv.localtime.utc_relative":
                        {
                            ptpFlags2 = (byte)apply_flag(value.Value, ptpFlags2, RCM_PTP_ALT_OFFSET_UTC_RELATIVE);
                            handled.Add(value.Key);
                            break;
                        }          
                    case "ptp.tlv.localtime.utc_time":
                        {
                            ptpFlags2 = (byte)apply_flag(value.Value, ptpFlags2, RCM_PTP_ALT_OFFSET_UTC_TIME);
                            handled.Add(value.Key);
                            break;
                        }       
                    case "ptp.tlv.c37_238.require":
                        {
                            ptpFlags2 = (byte)apply_flag(value.Value, ptpFlags2, RCM_PTP_C37_238_TLV_REQUIRE);
                            handled.Add(value.Key);
                            break;
                        }          
                    case "ptp.tlv.approx_moon_phase_enable":
                        {
                            ptpFlags2 = (byte)apply_flag(value.Value, ptpFlags2, RCM_PTP_MOON_PHASE_ENABLE);
                            handled.Add(value.Key);
                            break;
                        }
                    case "host.options.fibre_slave":
                        {
                            function2 = (byte)apply_flag(value.Value, function2, 0x80);
                            handled.Add(value.Key);
                            break;
                        }   
                    case "host.options.bpa":
                        {
                            function1 = (byte)apply_flag(value.Value, function1, 0x01);
                            handled.Add(value.Key);
                            break;
                        }    
                    case "host.options.dte_serial":
                        {
                            function2 = (byte)apply_flag(value.Value, function2, 0x04);
                            handled.Add(value.Key);
                            break;
                        }
                    // IRIG, DCF77 and serial-string flags use the same bits of switch1 that
                    // binary_to_config reads, so each one round-trips on its own.
                    case "output.irig.binary_seconds":
                        {
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x8000U);
                            handled.Add(value.Key);
                            break;
                        }    
                    case "output.irig.ieee1344_extensions":
                        {
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x4000U);
                            handled.Add(value.Key);
                            break;
                        }   
                    case "output.irig.afnor_nf_s87_500":
                        {
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x2000U);
                            handled.Add(value.Key);
                            break;
                        }        
                    case "output.irig.use_utc_time":
                        {
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x1000U);
                            handled.Add(value.Key);
                            break;
                        }    
                    case "output.irig.odd_parity":
                        {
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x20U);
                            handled.Add(value.Key);
                            break;
                        }    
                    case "output.dcf77.use_utc_time":
                        {
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x800U);
                            handled.Add(value.Key);
                            break;
                        }      
                    case "gps.mobile_gps":
                        {     
                            function2 = (byte)apply_flag(value.Value, function2, 0x20);
                            break;
                        }    
                    case "serial.string.use_utc_time":
                        {  
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x400);
                            handled.Add(value.Key);
                            break;
                        }        
                    // Replaces the low nibble of switch1 with the serial string number; values 0
                    // to 15, the range the decoder produces, round-trip.
                    case "serial.string":
                        {   
                            switch1 &= 0xFFF0;
                            switch1 |= (byte)(value.Value.UInt32);
                            break;
                        }    
                    case "input.irig.monitor":
                        {   
                            switch2 = (byte)apply_flag(value.Value, switch2, 0x4U);
                            handled.Add(value.Key);
                            break;
                        }         
                    case "alarms.suppress.power":
                        {
                            switch2 = (byte)apply_flag(value.Value, switch2, 0x10U);
                            handled.Add(value.Key);
                              break;
                        }          
                    case "input.event_recording.enable":
                        {
                            function1 = (byte)apply_flag(value.Value, function1, 0x02);
                            handled.Add(value.Key);
                            break;
                        }         
                    case "clock.force_in_sync":
                        {
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x200U);
                            handled.Add(value.Key);
                            break;
                        }        
                    case "clock.suppress_out_of_sync_indicators":
                        {
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x100U);
                            handled.Add(value.Key);
                            break;
                        }   
                    case "test.clock.diagnostics":
                        {
                            function4 = (byte)apply_flag(value.Value, function4, 0x80U);
                            handled.Add(value.Key);
                            break;
                        }
                    case "clock.suppress_outputs_when_out_of_sync":
                        {  
                            switch1 = (ushort)apply_flag(value.Value, switch1, 0x80U);
                            handled.Add(value.Key);
                            break;
                        }                            
                    case "time.local.suppress_automatic_dst":
                        {  
                            serialFlag = (byte) apply_flag(value.Value, serialFlag, 0x80U);
                            handled.Add(value.Key);
                            break;
                        }                    
                    // Divides by 10 and splits the result into low and high bytes. Example: 2720
                    // becomes 272, written as low 0x10 and high 0x01. A high byte of 0xFF is
                    // ignored on read, so values from 652800 up do not read back unchanged.
                    case "clock.sync_alarm_holdoff":
                        {
					        // decompose the value
					        uint holdoff = ((value.Value.UInt32/10));
					        dest.set("alt.clock.sync_alarm_holdoff",(byte) ((holdoff & 0xff)));
					        dest.set("alt.clock.sync_alarm_holdoff_hi", (byte) ((holdoff & 0xff00) >> 8));
					        handled.Add(value.Key);
                        
                            break;
                        }
                    case "serial.9bit":
                        {
                            switch3 = (byte)apply_flag(value.Value, switch3, 0x08);
                            handled.Add(value.Key);
                            break;
                        }
                    case "config.disable_serial_config":
                        {
                            switch3 = (byte)apply_flag(value.Value, switch3, 0x10);
                            handled.Add(value.Key);
                            break;
                        }
                    case "gps.disable":
                        {
                            switch3 = (byte)apply_flag(value.Value, switch3, 0x20);
                            handled.Add(value.Key);
                            break;
                        }
                    // Clears the top two bits, then sets 0x40 for 1 or 0x80 for 2; any other value
                    // leaves them 0, which the decoder reads as 3.
                    case "gps.constellation":
                        {
                            switch3 &= 0x3F;
                            switch(value.Value.UInt32)
                            {
                                case 1:
                                    switch3 |= 0x40;
                                    break;
                                case 2:
                                    switch3 |= 0x80;
                                    break;
                            }

                            handled.Add(value.Key);
                            break;
                        }
                    // Both keys are packed from current's index-1 values. The BPA flag byte keeps
                    // its top nibble and takes the baud code, capped at 3, in bits 0-1 and the
                    // parity in bits 2-3. For non-TTM units the serial config byte is rebuilt with
                    // the baud as a one-hot bit capped at 5 and the parity in the top bits.
                    // Example: baud 5, parity 1 gives low bits 0x07 in the BPA byte and 0x20 |
                    // 0xC0 = 0xE0 in the config byte, which decode back to baud 5 and parity 1.
                    case "serial.baud_rate":
                    case "serial.parity":
                        {
					        // idx is 1
                            byte baudRate = (byte)current["serial.baud_rate.1"].UInt32;
                            byte parity = (byte) current["serial.parity.1"].UInt32;

                            serialFlag &= 0xF0;
                            serialFlag |= (byte) ((baudRate >= 3) ? 3 : baudRate);
                            serialFlag |= (byte) ((parity << 2) & 0x0C);

                            if(!isTTM)
                            {
                                // clear the baud, parity and serial setting
                                serialConfigFlags = (byte) (1 << ((baudRate >= 5) ? 5 : baudRate));
                                switch(parity)
                                {
                                    case 1: // even
                                        {
                                            serialConfigFlags |= 0xc0;
                                        }
                                        break;
                                    case 2: // odd
                                        {
                                            serialConfigFlags |= 0x80;
                                        }
                                        break;
                                }
                            }

                            handled.Add("serial.baud_rate.1");
                            handled.Add("serial.parity.1");
                            break;
                        }
                    // TTM-type units swap indices 1 and 3 between the set and the block. For
                    // binary outputs 1 and 2, an inverted output clears bit 7 of the day byte and
                    // a normal one sets it. The pulse case below keeps bit 7 of day, so invert and
                    // pulse keys may arrive in either order.
                    case "output.invert":
                        {
					        // negate whether it's on or off!
					        outputIndex = idx;
					        if(isTTM)
					        {
						        if(idx == 1)
						        {
							        outputIndex = 3;
						        }
						        else if(idx == 3)
						        {
							        outputIndex = 1;
						        }
					        }
					        if(outputIndex == 1 || outputIndex == 2)
					        {
						        // top bit
						        byte d = (byte)dest.get(indexed_key("alt.output.pulse.day",outputIndex));
						        if(value.Value.Bool)
						        {
							        d &= 0x7F;
						        }
						        else
						        {
                                    d |= 0x80;
						        }
					            dest.set(indexed_key("alt.output.pulse.day", outputIndex),d);
					        }
					        else if(outputIndex == 3)
					        {
						        // Binary output 3's invert flag is bit 0 of output_config, set
						        // directly from the element.
						        outputConfig = (byte) apply_flag(value.Value, outputConfig,0x1);
					        }
                            break;
                        }
                    // Clears the output's mask bits and ORs in the pattern for the requested type.
                    // Example: output 2 with type 1 clears 0x48 and sets 0x48, which reads back as
                    // type 1.
                    case "output.type":
                        {
                            outputIndex = idx;
                            if(isTTM)
                            {
                                if(idx == 1)
                                {
                                    outputIndex = 3;
                                }
                                else if(idx == 3)
                                {
                                    outputIndex = 1;
                                }
                            }
					        // outputIndex is 1-based, so one is subtracted to reach the mask and
					        // the table row.
					        outputConfig &= (byte)~outputConfigMask[(outputIndex-1)];
					        outputConfig |= (byte)outputConfigType[(outputIndex-1),value.Value.UInt32];
                            handled.Add(value.Key);
                            break;
                        }
                    // All three timing keys of one output are converted together through
                    // convert_pulse_spec and written to the binary output, remapped for TTM-type
                    // units like the cases above; the day byte keeps its bit 7 and takes the low
                    // seven bits of the computed day.
                    case "output.pulse.frequency_base":
                    case "output.pulse.frequency":
				    case "output.pulse.offset":
                        {
					        byte d;
					        // construct pulse interval

					        outputIndex = idx;
					        if(isTTM)
					        {
						        if(idx == 1)
						        {
							        outputIndex = 3;
						        }
						        else if(idx == 3)
						        {
							        outputIndex = 1;
						        }
					        }
					        // Base, frequency and offset are read from current under the caller's
					        // index idx, while the bytes go to the remapped binary output.
					        OldPulseSpec ps = convert_pulse_spec((byte)current[indexed_key("output.pulse.frequency_base",idx)].UInt32,
                                                                 current[indexed_key("output.pulse.frequency",idx)].UInt32, 
                                                                 current[indexed_key("output.pulse.offset",idx)].UInt32);

					        d = (byte)dest.get(indexed_key("alt.output.pulse.day",outputIndex));
					        d &= 0x80;
					        d |= (byte) (ps.day & 0x7F);

					        dest.set(indexed_key("alt.output.pulse.day",outputIndex),d);

					        dest.set(indexed_key("alt.output.pulse.hour",outputIndex), ps.hour);
					        dest.set(indexed_key("alt.output.pulse.minute",outputIndex), ps.minute);
					        dest.set(indexed_key("alt.output.pulse.second",outputIndex), ps.second);
					        dest.set(indexed_key("alt.output.pulse.hundredths",outputIndex), ps.hundredth);
                            handled.Add(indexed_key("output.pulse.frequency_base",idx));
                            handled.Add(indexed_key("output.pulse.frequency",idx));
                            handled.Add(indexed_key("output.pulse.offset",idx));
                            break;

                        }
                    // Signed minutes are split into a sign byte, hours and minutes. Example: -330
                    // gives sign 0xFF, hour 5, minute 30; 720 gives sign 0, hour 12, minute 0. The
                    // field names are built by prefixing alt. and appending the part name.
                    case "localtime.lst_offset":
                    case "localtime.ldt_offset":
                        {

                            byte sign = 0; // default is unset
                            int offset = value.Value.Int32;

                            if(offset < 0)
                            {
                                sign = 0xFF; // YES THIS FLIPS THE SIGN
                                offset = -offset;
                            }

                            // Minutes are the remainder of the magnitude by 60 and hours its
                            // quotient.
                            byte minute = (byte)(offset % 60);
                            offset /= 60;

                            dest.set(string.Format("alt.{0}.sign", name), sign);
                            dest.set(string.Format("alt.{0}.hour",name), (byte)offset);
                            dest.set(string.Format("alt.{0}.minute",name), minute);

                            handled.Add(value.Key);

                            break;
                        }
                    // Packs day_of_week and instance from current into one byte, the reverse of
                    // the decoder: day 0 sets bit 7 with the instance in the low five bits,
                    // otherwise day minus one goes to bits 3 and up with the instance in the low
                    // three bits. Example: day 1, instance 5 gives 0x05.
                    case "localtime.ldt_on.day_of_week":
                    case "localtime.ldt_on.instance":
                        {
                            byte dow = (byte)current["localtime.ldt_on.day_of_week"].UInt32;
                            byte dowInst = (byte)current["localtime.ldt_on.instance"].UInt32;

                            if (dow == 0)
                            {
                                dow = (byte)(0x80 | (dowInst & 0x1F));
                            }
                            else
                            {
                                dow = (byte)(((dow-1) << 3) | (dowInst & 0x07));
                            }

                            dest.set("alt.localtime.ldt_on.sunday", dow);

                            handled.Add("localtime.ldt_on.day_of_week");
                            handled.Add("localtime.ldt_on.instance");

                            break;
                        }
                    // Same packing for the DST end rule; day 1, instance 1 gives 0x01.
                    case "localtime.ldt_off.day_of_week":
                    case "localtime.ldt_off.instance":
                        {
                            byte dow = (byte)current["localtime.ldt_off.day_of_week"].UInt32;
                            byte dowInst = (byte)current["localtime.ldt_off.instance"].UInt32;

                            if (dow == 0)
                            {
                                dow = (byte)(0x80 | (dowInst & 0x1F));
                            }
                            else
                            {
                                dow = (byte)(((dow-1) << 3) | (dowInst & 0x07));
                            }

                            dest.set("alt.localtime.ldt_off.sunday", dow);

                            handled.Add("localtime.ldt_off.day_of_week");
                            handled.Add("localtime.ldt_off.instance");

                            break;
                        }
                    // 0 maps to 255, which the decoder reads back as threshold 0; any other value
                    // becomes a table index through InaccuracyToAccuracy.
                    case "clock.inaccuracy_threshold":
                        {
                            uint thresholdValue = value.Value.UInt32;
                            byte quality = 0;

                            if (thresholdValue == 0)
                            {
                                quality = 255; // Special value: Never suppress
                            }
                            else
                            {
                                quality = InaccuracyToAccuracy(thresholdValue);
                            }

                            dest.set("alt.quality_threshold", quality);
                            handled.Add(value.Key);
                            break;
                        }
                    // Inverse of the move applied when reading: bits 30-31 go to 14-15, 2-3 to
                    // 8-9, 4-5 to 12-13, 6-7 stay and 8-9 go to 10-11. All other bits of the
                    // 32-bit mask are dropped.
                    case "output.suppressible_outputs":
                        {
					        uint converted = 0;
                            uint importedOutputSuppressionByte = value.Value.UInt32;
					        // BYTE swap
					        converted =  (importedOutputSuppressionByte & 0xC0000000) >> 16;
					        converted |= (importedOutputSuppressionByte & 0x0C) << 6;
					        converted |= (importedOutputSuppressionByte & 0x30) << 8;
					        converted |= (importedOutputSuppressionByte & 0xC0);
					        converted |= (importedOutputSuppressionByte & 0x0300) << 2;
                            dest.set("alt.suppressible_outputs", (ushort) (converted & 0xFFFF));
                            handled.Add(value.Key);
                            break;
                        }
                    default:
                        break;
                }
            }
 
            {
	        // The register bytes are rebuilt on every call: the stored bytes are loaded, the
	        // values in config are applied on top and the result is written back.
	        T1E1Regs final = new T1E1Regs();
	        final.from_registers((byte[])dest.get("alt.t1e1.regs"));
	        final.from_snmp(config);
	        dest.set("alt.t1e1.regs",final.Registers);
            }

    		// Runs only when config names a VLAN key. A missing value is read from the block if
    		// VLAN is currently enabled and taken as 0 otherwise, and the enable byte becomes 1
    		// when either value is non-zero. Example: only id 100 on a disabled VLAN gives
    		// priority 0, id 100 and enable 1.
    		if (vlanId != -1 || vlanPriority != -1) {
	    		Boolean vlanCurrentlyEnabled = (Convert.ToByte(dest.get("alt.eth.vlan.enable")) != 0);
	    		if (vlanId == -1) {
					vlanId = vlanCurrentlyEnabled ? Convert.ToInt32(dest.get("eth.vlan.id")) : 0;
	    		}
	    		if (vlanPriority == -1) {
					vlanPriority = vlanCurrentlyEnabled ? Convert.ToInt32(dest.get("eth.vlan.priority")) : 0;
	    		}
				if (vlanPriority != 0 || vlanId != 0) {
					dest.set("alt.eth.vlan.enable", 0x01);
				} else {
					dest.set("alt.eth.vlan.enable", 0x00);
				}

				dest.set("eth.vlan.id", vlanId);
				dest.set("eth.vlan.priority", vlanPriority);
	    	}

            if (clearRemainingDestinations)
            {
                // clear the remaining SNMP trap destinations
                while (snmptrap <= 5)
                {
                    // A zero address marks an empty field, the same test binary_to_config uses
                    // before queuing a destination.
                    dest.set(indexed_key("alt.snmp.trap.destination.ipv4", snmptrap++), new byte[4]);
                }

                // clear the remaining syslog destinations
                while (syslog <= 2)
                {
                    dest.set(indexed_key("alt.syslog.destination.ipv4", syslog++), new byte[4]);
                }
            }

            // just restore our bits
	        if(ptpFlags2 != 0)
	        {
                // The extended bit is only ever added here, never cleared, and without it the
                // decoder ignores flags_2.
                ptpFlags |= RCM_PTP_MORE;
	        }

            // All packed bytes are written last, after every per-key case, so each byte carries
            // the combined bit changes.
            dest.set("alt.ntp.flags", ntpFlags);

            dest.set("alt.ptp.flags", ptpFlags);
            dest.set("alt.ptp.flags_2", ptpFlags2);
 
            dest.set("alt.function1", function1);
            dest.set("alt.function2", function2);
            dest.set("alt.function3", function3);
            dest.set("alt.function4", function4);

            dest.set("alt.switch1", switch1);
            dest.set("alt.switch2", switch2);
            dest.set("alt.switch3", switch3);

            dest.set("alt.serial.bpa.flag", serialFlag);
            
            // some things are the same
            dest.set("alt.serial.config.flags", serialConfigFlags);
            dest.set("alt.output_config", outputConfig);
            dest.set("alt.security.options",securityFlags);

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] != src[i])
                {
                    string key = "<undefined>";    
                    foreach (KeyValuePair<string, ConfigField> field in ConfigAccessor.fields)
                    {
                        if(field.Value.offset <= i)
                        {
                            key = field.Key;
                        }
                        else if (field.Value.offset > i)
                        {
                            break;
                        }
                    }
                }
            }

            // The result is parsed once more only for its side effects, so isTTM, detectedUnitKind
            // and the related fields describe the block being returned.
            binary_to_config(src);
            return src;
        }

        /// <summary>
        /// Each value equals the bytes binary_to_status reads for that layout: the current record
        /// has one more leading byte, two more 12-byte satellite slots and a trailing power byte,
        /// 26 bytes in all.
        /// </summary>
        public uint MinimumLengthStatus 
        { 
            get 
            {
	            if(legacy)
	            {
		            return 217;
	            }
	            return 243;
            }
        }

        /// <summary>
        /// Decodes a status record read strictly in sequence, returning null for null or short
        /// input. Some alarms depend on detectedUnitKind, so the result reflects the unit of the
        /// last configuration parsed, or TTM before any.
        /// </summary>
        public SnmpSet binary_to_status(byte[] binary)
        {
            if (binary == null || binary.Length < MinimumLengthStatus)
            {
                return null;
            }

            // The reader only moves forward, so every read and skip below must stay in record
            // order.
            BEReader reader = new BEReader(new MemoryStream(binary, false));
            SnmpSet status = new SnmpSet();

            // Leading bytes skipped before the position fields: 32 in the legacy record, 33 in the
            // current one.
            if (legacy)
            {
                reader.skip(32);
            }
            else
            {
                reader.skip(33);
            }

            // radians to milliarcseconds
            status.Set("gps.position.latitude", (int)(reader.read_float32() * 2.06264806e+08));
            status.Set("gps.position.longitude", (int)(reader.read_float32() * 2.06264806e+08));
            // Height is stored scaled by 100 and truncated to an integer.
            status.Set("gps.position.height", (int)(reader.read_float32() * 100d));

            // Receiver status word: bits 1-2 drive the antenna text and alarms, bit 3 the
            // low-satellite alarm, bit 7 both survey progress and the almanac flag, and bits 13-15
            // the GPS status.
            ushort receiverStatus = reader.read_uint16();

            // Values 1 and 2 both give the failure text, and value 3 sets no antenna text at all.
            int field = (receiverStatus >> 1) & 0x03;
            switch (field)
            {
                case 0:
                    status.Set("status.text.antenna", "Antenna OK");
                    break;
                case 1:
                    status.Set("status.text.antenna", "Antenna Fail");
                    break;
                case 2:
                    status.Set("status.text.antenna", "Antenna Fail");
                    break;
            }

            status.Set("alarms.active.antenna_low", (receiverStatus & 0x02) == 0x02);
            status.Set("alarms.active.antenna_high", (receiverStatus & 0x04) == 0x04);

            // Bit 7 set reports survey progress 0 and clear reports 100; gps.almanac_complete
            // reads the same bit, so it is true exactly when progress is 0.
            if ((receiverStatus & 0x80) == 0x80)
            {
                status.Set("gps.survey_progress", 0);
            }
            else
            {
                status.Set("gps.survey_progress", 100);
            }

            // TTM, OTCCM300 and N1 never raise the low-satellite alarm.
            if (detectedUnitKind != UnitKind.TTM && detectedUnitKind != UnitKind.OTCCM300 && detectedUnitKind != UnitKind.N1)
            {
                status.Set("alarms.active.satellties_low", (receiverStatus & 0x08) == 0x08);
            }
            else
            {
                status.Set("alarms.active.satellties_low", false);
            }

            // The top three bits map 4 to 0, 2 to 3, 3 to 2 and every other value to 1.
            field = receiverStatus >> 13;
            switch (field)
            {
                case 4:
                    status.Set("gps.status", 0);
                    break;
                case 2:
                    status.Set("gps.status", 3);
                    break;
                case 3:
                    status.Set("gps.status", 2);
                    break;
                default:
                    status.Set("gps.status", 1);
                    break;
            }

            status.Set("gps.almanac_complete", ((receiverStatus >> 7) & 0x01) == 1);
            status.Set("gps.sat_count.visible", reader.read_byte());

            // Occupied slots are packed to consecutive numbers, and slots with PRN 0 are passed
            // over by skipping their 11 remaining bytes. Example: PRNs 0, 7, 0, 12 give
            // satellite.sv.1 = 7 and satellite.sv.2 = 12, with later numbers zero-filled below.
            int sat = 1;
            for (int n = 1; n <= (legacy ? 12 : 14); n++)
            {
                byte prn = reader.read_byte();
                if (prn == 0)
                {
                    // unused slot
                    reader.skip(11);
                }
                else
                {
                    status.Set(string.Format("satellite.sv.{0}", sat), prn);
                    status.Set(string.Format("satellite.active.{0}", sat), reader.read_byte() != 0);
                    status.Set(string.Format("satellite.ephemeris.{0}", sat), reader.read_byte() != 0);
                    status.Set(string.Format("satellite.signal_to_noise.{0}", sat), reader.read_byte());
                    // Elevation and azimuth are published as invariant-culture strings, so the
                    // decimal separator is always a dot.
                    status.Set(string.Format("satellite.position.elevation.{0}", sat), string.Format(CultureInfo.InvariantCulture, "{0}", reader.read_float32()));
                    status.Set(string.Format("satellite.position.azimuth.{0}", sat), string.Format(CultureInfo.InvariantCulture, "{0}", reader.read_float32()));
                    sat++;
                }
            }

            // fill up the remaining satellites
            while (sat <= (legacy ? 12 : 14))
            {
                // Unused numbers up to the layout's slot count get zero values, so the set always
                // holds a full run of satellite keys.
                status.Set(string.Format("satellite.sv.{0}", sat), 0);
                status.Set(string.Format("satellite.active.{0}", sat), false);
                status.Set(string.Format("satellite.ephemeris.{0}", sat), false);
                status.Set(string.Format("satellite.signal_to_noise.{0}", sat), 0);
                status.Set(string.Format("satellite.position.elevation.{0}", sat), "0.0");
                status.Set(string.Format("satellite.position.azimuth.{0}", sat), "0.0");
                sat++;
            }

            status.Set("gps.sat_count.timing", reader.read_byte());

            // Six bytes that are not published.
            reader.read_uint32();
            reader.read_uint16();

            // The stored value is reported with 19 added.
            status.Set("time.utc.offset", 19 + reader.read_int16());

            status.Set("time.local.year", reader.read_uint16());
            status.Set("time.local.month", reader.read_byte());
            status.Set("time.local.day", reader.read_byte());
            status.Set("time.local.hour", reader.read_byte());
            status.Set("time.local.minute", reader.read_byte());
            status.Set("time.local.second", reader.read_byte());

            status.Set("time.utc.year", reader.read_uint16());
            status.Set("time.utc.month", reader.read_byte());
            status.Set("time.utc.day", reader.read_byte());
            status.Set("time.utc.hour", reader.read_byte());
            status.Set("time.utc.minute", reader.read_byte());
            status.Set("time.utc.second", reader.read_byte());

            // The legacy record stores a signed byte followed by one skipped byte, the current
            // record a 16-bit signed value; either way the result is multiplied by 60.
            if (legacy)
            {
                status.Set("time.local.offset", (sbyte)reader.read_byte() * 60);
                reader.skip(1);
            }
            else
            {
                status.Set("time.local.offset", reader.read_int16() * 60);
            }

            // State 2 reports clock state 1 with the holdover alarm, 1 reports 2 with no alarms,
            // 255 reports 2 and test state 3, and anything else reports 0 with the non-holdover
            // alarm.
            byte clockState = reader.read_byte();

            status.Set("source.test.state", 0);
            if (clockState == 2)
            {
                status.Set("clock.state", 1);
                status.Set("alarms.active.non_holdover", false);
                status.Set("alarms.active.holdover", true);
            }
            else if (clockState == 1)
            {
                status.Set("clock.state", 2);
                status.Set("alarms.active.non_holdover", false);
                status.Set("alarms.active.holdover", false);
            }
            else if (clockState == 255)
            {
                status.Set("clock.state", 2);
                status.Set("alarms.active.non_holdover", false);
                status.Set("alarms.active.holdover", false);
                status.Set("source.test.state", 3);
            }
            else
            {
                status.Set("clock.state", 0);
                status.Set("alarms.active.non_holdover", true);
                status.Set("alarms.active.holdover", false);
            }

            // Only the current record carries the power status byte.
            if (!legacy)
            {
                byte powerStatus = reader.read_byte();
                // Power alarms are forced off when both low bits are 0 or for the single-supply
                // kinds listed; otherwise a clear bit means failure, bit 1 for supply A and bit 0
                // for supply B. Example: 0x02 gives A fine and B failed.
                if ((powerStatus & 0x03) == 0 ||
                    detectedUnitKind == UnitKind.TTM ||
                    detectedUnitKind == UnitKind.N1 ||
                    detectedUnitKind == UnitKind.OTCCM300 ||
                    detectedUnitKind == UnitKind.TCG01E)
                {
                    status.Set("alarms.active.power_fail_a", false);
                    status.Set("alarms.active.power_fail_b", false);
                }
                else
                {
                    status.Set("alarms.active.power_fail_a", (powerStatus & 0x02) == 0);
                    status.Set("alarms.active.power_fail_b", (powerStatus & 0x01) == 0);
                }
            }

            // Builds a short summary: the sync state, (TEST) when in test state, then either the
            // antenna or the low-satellite note, then one power note with A taking precedence.
            // Example: holdover(TEST),antenna alarm.
            StringBuilder text = new StringBuilder();
            if (status["alarms.active.holdover"].Bool)
            {
                text.Append("holdover");
            }
            else if (status["alarms.active.non_holdover"].Bool)
            {
                text.Append("non-holdover");
            }
            else
            {
                text.Append("synced");
            }

            if (status["source.test.state"].Int32 != 0)
            {
                text.Append("(TEST)");
            }

            if (status["alarms.active.antenna_low"].Bool || status["alarms.active.antenna_high"].Bool)
            {
                text.Append(",antenna alarm");
            }
            else if (status["alarms.active.satellties_low"].Bool)
            {
                text.Append(",low sats");
            }

            // Power notes appear only for the current record, the only one that sets these keys.
            if (!legacy && status["alarms.active.power_fail_a"].Bool)
            {
                text.Append(",power A fail");
            }
            else if (!legacy && status["alarms.active.power_fail_b"].Bool)
            {
                text.Append(",power B fail");
            }

            status.Set("system.status", text.ToString());

            // Status keys are catalogued read-only, and any key missing from the catalogue also
            // becomes ReadOnly.
            set_access(status);

            return status;
        }

        /// <summary>
        /// Set by binary_to_config; until then it reads as TTM, which suppresses the low-satellite
        /// and power alarms in binary_to_status.
        /// </summary>
        private UnitKind detectedUnitKind = UnitKind.TTM;

        /// <summary>
        /// Threshold table indexed by the stored quality byte: twenty ascending values, the last
        /// two being uint.MaxValue. binary_to_config reads it directly, and InaccuracyToAccuracy
        /// searches it on write.
        /// </summary>
        static uint[] clockAccuracyNs = {
                1, 10, 25, 100, 250, 
                1000, 2500, 10000, 25000, 100000,
                250000, 1000000, 2500000, 10000000,
                25000000, 100000000, 250000000, 1000000000,
                uint.MaxValue, uint.MaxValue };

        /// <summary>
        /// Maps a threshold back to a table index: values above 100 are reduced by 24 and values
        /// from 6 to 100 by 6, then the first of the first seventeen entries at least as large is
        /// chosen, and anything larger gives the last index, 19. Example: 250 becomes 226, giving
        /// index 4 (250); 100 becomes 94, giving index 3.
        /// </summary>
        static byte InaccuracyToAccuracy(uint inaccuracy)
        {
            if (inaccuracy > clockAccuracyNs[3/* 100ns */])
            {
                inaccuracy -= 24;
            }
            else if (inaccuracy >= 6)
            {
                inaccuracy -= 6;
            }       

            for (byte i = 0; i < 0x11; ++i)
            {
                if (inaccuracy <= clockAccuracyNs[i])
                {
                    return i;
                }
            }

            return (byte)(clockAccuracyNs.Length - 1);
        }


        /*
         * Translator
         */
        public Dictionary<string, RCMObject> objects = new Dictionary<string, RCMObject>();

	    /// <summary>
	    /// Catalogue entry: the value type hint, the data set the key belongs to and whether it is
	    /// read-only; readOnly is what set_access turns into element access and what
	    /// config_to_binary checks before packing.
	    /// </summary>
	    public class RCMObject
	    {
            public enum DataSet
            {
                CONFIG,
                STATUS,
                LICENSE,
                RESET,
                TIME,
                PASSIVE
            };

            public RCMObject.DataSet dataSet = RCMObject.DataSet.CONFIG;
		    public SnmpElement.Base typeHint;
		    public bool readOnly;

            /// <summary>
            /// CLR type for the hint; IP addresses are represented as byte arrays, and an unknown
            /// hint falls back to Int32.
            /// </summary>
            public System.Type type
            {
                get
                {
                    switch (typeHint)
                    {
                        case SnmpElement.Base.Binary:
                            return typeof(byte[]);
                        case SnmpElement.Base.Boolean:
                            return typeof(bool);
                        case SnmpElement.Base.Decimal:
                            return typeof(decimal);
                        case SnmpElement.Base.Integer:
                            return typeof(Int32);
                        case SnmpElement.Base.Integer64:
                            return typeof(Int64);
                        case SnmpElement.Base.IPAddress:
                            return typeof(byte[]);
                        case SnmpElement.Base.String:
                            return typeof(string);
                        case SnmpElement.Base.Unsigned:
                            return typeof(uint);
                        case SnmpElement.Base.Unsigned64:
                            return typeof(UInt64);
                        default:
                            return typeof(Int32);
                    }
                }
            }

		    public RCMObject (SnmpElement.Base type,RCMObject.DataSet dataset,bool ro)
            {
			    typeHint = type;
			    readOnly = ro;
                dataSet = dataset;
		    }
	    };

	    /// <summary>
	    /// Registers every key this translator knows. Only catalogued keys are copied directly by
	    /// copy_from_binary, receive their catalogued access in set_access and can be skipped as
	    /// read-only in config_to_binary. Dictionary.Add throws on a repeated key, so each key may
	    /// be registered only once.
	    /// </summary>
	    private void setup_objects()
        {
            objects.Add("source.test.state", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.TIME, false));

            objects.Add("system.model", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, true));
            objects.Add("system.product_code", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, true));
            objects.Add("snmp.sysDescr", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, true));
            objects.Add("user.own.group", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.PASSIVE, true));
            objects.Add("user.own.permissions", new RCMObject(SnmpElement.Base.Binary, RCMObject.DataSet.PASSIVE, true));
            objects.Add("user.own.must_change_password", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.PASSIVE, true));
            objects.Add("user.own.supervisor", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.PASSIVE, true));
            objects.Add("user.own.name", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.PASSIVE, true));
            objects.Add("system.mac_address", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, true));
            objects.Add("system.serial_number", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, true));
            objects.Add("rcm.system.unit_kind", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, true));
            objects.Add("rcm.system.unit_index", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, true));
            objects.Add("rcm.system.is_ttm", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, true));
            objects.Add("rcm.system.unique_id", new RCMObject(SnmpElement.Base.Binary, RCMObject.DataSet.CONFIG, true));
            objects.Add("system.version", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, true));
            objects.Add("ipv4.current.address", new RCMObject(SnmpElement.Base.IPAddress, RCMObject.DataSet.CONFIG, true));
            objects.Add("ipv4.current.router", new RCMObject(SnmpElement.Base.IPAddress, RCMObject.DataSet.CONFIG, true));
            objects.Add("ipv4.current.mask", new RCMObject(SnmpElement.Base.IPAddress, RCMObject.DataSet.CONFIG, true));
            objects.Add("system.unitname", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, false));
            objects.Add("system.sub_device_index", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("rcm.security.password.current", new RCMObject(SnmpElement.Base.Binary, RCMObject.DataSet.CONFIG, false));
            objects.Add("rcm.security.password.new", new RCMObject(SnmpElement.Base.Binary, RCMObject.DataSet.CONFIG, false));
            objects.Add("rcm.security.enable", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("rcm.security.change", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("rcm.security.write_check", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("eth.vlan.priority", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("eth.vlan.id", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("rcm.security_reset_code", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, true));
            objects.Add("ipv4.dhcp.enable", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("ipv4.link_local_only", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("ipv4.address", new RCMObject(SnmpElement.Base.IPAddress, RCMObject.DataSet.CONFIG, false));
            objects.Add("ipv4.router", new RCMObject(SnmpElement.Base.IPAddress, RCMObject.DataSet.CONFIG, false));
            objects.Add("ipv4.mask", new RCMObject(SnmpElement.Base.IPAddress, RCMObject.DataSet.CONFIG, false));
            objects.Add("notifications.sat_count.warning", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("syslog.facility", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("snmp.community.public", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, false));
            // Seven subscription slots, matching the seven slots binary_to_config always fills.
            for (int i = 1; i <= 7; ++i)
            {
		        // 0 : snmp trap/tap/ntpv4
		        // 1 : snmp inform
		        // 3 : snmp tap2
		        // 7  : syslog te-style
		        // 128 : trap - send for every ntp request
		        // 135: syslog
                objects.Add(string.Format("subscription.type.{0}", i), new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("subscription.ipv4_address.{0}", i), new RCMObject(SnmpElement.Base.IPAddress, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("subscription.security_name.{0}", i), new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("subscription.mask.{0}", i), new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            }
            // Five NTP key slots, matching the five MD5 key fields in the block.
            objects.Add("ntp.ref_id", new RCMObject(SnmpElement.Base.Binary, RCMObject.DataSet.CONFIG, true));
            objects.Add("ntp.broadcast.interval", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("ntp.multicast.interval", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("ntp.multicast.ipv4.address", new RCMObject(SnmpElement.Base.IPAddress, RCMObject.DataSet.CONFIG, false));
            objects.Add("ntp.enable", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("ntp.md5_auth", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("ntp.ignore_when_unsynced", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            for (int i = 1; i <= 5; ++i)
            {
                objects.Add(string.Format("ntp.key.value.{0}", i), new RCMObject(SnmpElement.Base.Binary, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("ntp.key.broadcast.{0}", i), new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            }
            objects.Add("ptp.enable", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.default.two_step", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.default.slave_only", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.port.delay_mechanism.1", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.port.transport.1", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.default.pdelay_alt", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("rcm.ptp_extended", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
	        // the configured options for the alternative offset required and c37_238 tlv
            objects.Add("ptp.tlv.localtime.require", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.tlv.c37_238.require", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.c37_238.gm_identity", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.port.log_pdelay_req_interval.1", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.port.log_announce_interval.1", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.port.log_sync_interval.1", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.default.priority_1", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.default.priority_2", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("ptp.default.domain", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));

            objects.Add("host.serial_number", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, false));
            objects.Add("system.clock_serial_number", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, true));
            objects.Add("host.version", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, true));
            objects.Add("clock.sync_alarm_holdoff", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            // Three outputs; for TTM-type units, output 1 in the set is binary output 3.
            for (int i = 1; i <= 3; ++i)
            {
                objects.Add(string.Format("output.invert.{0}", i), new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("output.type.{0}", i), new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("output.pulse.duration.{0}", i), new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("output.pulse.frequency_base.{0}", i), new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("output.pulse.frequency.{0}", i), new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("output.pulse.offset.{0}", i), new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            }
            objects.Add("localtime.lst_offset", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_offset", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_on.month", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_on.time.hour", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_on.time.minute", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_on.day_of_week", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_on.instance",new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_off.month", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_off.time.hour", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_off.time.minute", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_off.day_of_week", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("localtime.ldt_off.instance", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("gps.maskangle", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("rcm.gps.atmos_code", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, true));
            objects.Add("gps.cable_delay", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
	        //
	        // config1
            objects.Add("serial.bpa.station_id.1", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("alarms.delay.power", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("alarms.delay.antenna", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("host.kind", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("host.options.fibre_slave", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("host.options.bpa", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("host.options.dte_serial", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("output.irig.binary_seconds.1", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("output.irig.ieee1344_extensions.1", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("output.irig.afnor_nf_s87_500.1", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("output.irig.use_utc_time.1", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("output.irig.odd_parity.1", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("output.port_designator.1", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.PASSIVE, true));
            objects.Add("output.port_designator.2", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.PASSIVE, true));
            objects.Add("output.port_designator.3", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.PASSIVE, true));
            objects.Add("output.dcf77.use_utc_time.1", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("serial.string.use_utc_time.1", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("serial.string.1", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("serial.9bit.1", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("input.irig.monitor", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("alarms.suppress.power", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));

            objects.Add("input.event_recording.enable",new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("clock.force_in_sync", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("clock.suppress_out_of_sync_indicators",new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("test.clock.diagnostics", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));

            // clock exported feature
            objects.Add("clock.suppress_outputs_when_out_of_sync", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("time.local.suppress_automatic_dst",new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));

            objects.Add("serial.baud_rate.1", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("serial.parity.1", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("telecoms.mode", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            for (int i = 1; i <= 2; ++i )
            {
                objects.Add(string.Format("telecoms.frequency.{0}", i), new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("telecoms.framing.{0}", i), new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("telecoms.encoding.{0}", i),new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("telecoms.waveform_shaper.{0}", i),new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("telecoms.transmitter_impedance_matching.{0}", i),new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("telecoms.fill_pattern.{0}", i),new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("telecoms.high_impedance_output.{0}", i),new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("telecoms.long_haul.{0}",i),new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
                objects.Add(string.Format("telecoms.synchronous_actions_status_messaging.{0}",i), new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            }
            objects.Add("gps.version", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.CONFIG, true));
            
	        // Status
	        //
            objects.Add("system.status", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.STATUS, true));
            objects.Add("gps.position.latitude", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
            objects.Add("gps.position.longitude", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
            objects.Add("gps.position.height", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
            objects.Add("alarms.active.antenna_low", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
            objects.Add("alarms.active.antenna_high", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
            objects.Add("alarms.active.non_holdover", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
            objects.Add("alarms.active.holdover", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
            objects.Add("gps.almanac_complete", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
            objects.Add("gps.sat_count.visible", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
            // Fourteen satellite slots, the count of the current status record; legacy records use
            // only the first twelve.
            for (int i = 1; i <= 14; ++i)
            {
                objects.Add(string.Format("satellite.sv.{0}", i), new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
                objects.Add(string.Format("satellite.active.{0}", i), new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
                objects.Add(string.Format("satellite.ephemeris.{0}", i), new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
                objects.Add(string.Format("satellite.signal_to_noise.{0}", i), new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
                objects.Add(string.Format("satellite.position.elevation.{0}", i), new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.STATUS, true));
                objects.Add(string.Format("satellite.position.azimuth.{0}", i), new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.STATUS, true));
            }
            objects.Add("gps.sat_count.timing", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
            objects.Add("time.utc.offset", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
            objects.Add("time.local.year", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.local.month", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.local.day", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.local.hour", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.local.minute", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.local.second", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.utc.year", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.utc.month", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.utc.day", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.utc.hour", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.utc.minute", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.utc.second", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.STATUS, true));
            objects.Add("time.local.offset", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
            objects.Add("gps.status", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
            objects.Add("clock.state", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));
            objects.Add("alarms.active.power_fail_a", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
            objects.Add("alarms.active.power_fail_b", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
            objects.Add("alarms.active.satellites_low", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.STATUS, true));
            //
            objects.Add("gps.survey_progress", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.STATUS, true));

            //
            objects.Add("status.text.antenna", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.STATUS, true));
            //
                
            /*
             * Management Version II Dependencies
             * ptp/ntp license enabled/disabled
             * GPS mobile mode wants to be available in EDIT mode
             */
            objects.Add("output.plugin.type.1", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, true));
            // Catalogued as writable, but binary_to_config removes this entry for non-TTM units,
            // after which it is treated as unknown.
            objects.Add("gps.mobile_gps", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));

            // Read-only because the licences are derived from the licence byte when parsing.
            objects.Add("system.licenses.ntp", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, true)); 
            objects.Add("system.licenses.ptp", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, true));
            objects.Add("system.licenses.block_insecure", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, true));
            objects.Add("system.licenses.install", new RCMObject(SnmpElement.Base.String, RCMObject.DataSet.LICENSE, false));
            objects.Add("system.restart", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.RESET, false));
            objects.Add("system.protocol_version", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.PASSIVE, true));
            objects.Add("config.disable_serial_config", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("gps.disable", new RCMObject(SnmpElement.Base.Boolean, RCMObject.DataSet.CONFIG, false));
            objects.Add("gps.constellation", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.CONFIG, false));
            objects.Add("output.suppressible_outputs", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            objects.Add("clock.inaccuracy_threshold", new RCMObject(SnmpElement.Base.Unsigned, RCMObject.DataSet.CONFIG, false));
            // binary_to_config computes this from function2 and the satellite count and always
            // publishes it ReadOnly.
            objects.Add("MaxSats", new RCMObject(SnmpElement.Base.Integer, RCMObject.DataSet.RESET, true));
        }

        /// <summary>
        /// Raw field encodings; ConfigField.add gives one, two, three or four bytes to the
        /// fixed-size kinds and the supplied length to strings and binaries.
        /// </summary>
        public enum ConfigType
        {
            Byte, SByte,
            UInt16, Int16,
            UInt32, Int32,
            UInt24,
            SString,
            ZString,
            ZBinary,
            Binary,
            IPV4
        };

        /// <summary>
        /// Position and format of one raw field. offset is its position in the current layout and
        /// offsetL in the legacy layout, -1 when the field does not exist there; a null
        /// defaultValue means defaults() leaves the bytes alone.
        /// </summary>
        public class ConfigField
        {
            public int offset, offsetL;
            public int length;
            public ConfigType type;
            public object defaultValue;

            public ConfigField(ConfigType type_, int offset_, int offsetL_, object defaultValue_, int length_)
            {
                offset = offset_;
                offsetL = offsetL_;
                length = length_;
                type = type_;
                defaultValue = defaultValue_;
            }

	        // adds each field to the dictionary and returns the contributed length
	        static public int add(Dictionary<string, ConfigField> dict, string key, ConfigType type, ref int offset, ref int offsetL, object def, int length = 0)
            {
	            // Adds the field at the two cursors and advances both by its width. Callers that
	            // pass a throwaway variable for the legacy cursor give the field offsetL -1 and
	            // leave the real legacy cursor where it was; they reset that variable to -1 after
	            // each call so the next such field also gets -1. An unknown type adds no field and
	            // moves neither cursor.
	            int r;
	            switch(type)
                {
		        case ConfigType.Byte:
		        case ConfigType.SByte:
		            dict.Add(key, new ConfigField(type, offset, offsetL, def, 1));
		            r = 1;
		            break;
		        case ConfigType.UInt16:
		        case ConfigType.Int16:
		            dict.Add(key, new ConfigField(type, offset, offsetL, def, 2));
		            r = 2;
		            break;
		        case ConfigType.UInt32:
		        case ConfigType.Int32:
		            dict.Add(key, new ConfigField(type, offset, offsetL, def, 4));
		            r = 4;
		            break;
		        case ConfigType.UInt24:
		            dict.Add(key, new ConfigField(type, offset, offsetL, def, 3));
		            r = 3;
		            break;
		        case ConfigType.IPV4:
		            dict.Add(key, new ConfigField(type, offset, offsetL, def, 4));
		            r = 4;
		            break;
		        case ConfigType.SString:
		        case ConfigType.ZString:
		        case ConfigType.ZBinary:
		        case ConfigType.Binary:
		            dict.Add(key, new ConfigField(type, offset, offsetL, def, length));
		            r = length;
		            break;
		        default:
		            r = 0;
		            break;
	            }
	            offset += r;
	            offsetL += r;
	            return r;
	        }
        }

        /// <summary>
        /// Reads and writes one byte array through a reader and a writer over the same bytes, using
        /// the shared field table and the layout chosen by legacy.
        /// </summary>
        internal class ConfigAccessor
        {
            /// <summary>
            /// Shared by all accessors and built once by init_fields; null until the first accessor
            /// is constructed.
            /// </summary>
            public static Dictionary<string, ConfigField> fields = null;
            /// <summary>
            /// End offsets of the current and legacy layouts, set by init_fields and used as the
            /// minimum block lengths.
            /// </summary>
            public static int minLength;
            public static int minLengthLegacy;
            /// <summary>
            /// Fields available in this accessor's layout; binary_to_config iterates it.
            /// </summary>
            public List<string> FieldList { get { return fieldList; } }
            private List<string> fieldList = new List<string>();

            public  BEReader reader;
            public BEWriter writer;
            public bool legacy;
            public byte[] data;

            /// <summary>
            /// Builds the shared table if needed, then opens a read-only and a writable stream over
            /// the same array, so writes show up in later reads. In legacy mode, fields without a
            /// legacy offset are left out of FieldList.
            /// </summary>
            public ConfigAccessor(byte[] _data, bool _legacy)
            {
                init_fields();
	            legacy = _legacy;

                data = _data;

                reader = new BEReader(new System.IO.MemoryStream(data, false));
                writer = new BEWriter(new System.IO.MemoryStream(data, true));

                if (legacy)
                {
                    fieldList = new List<string>(fields.Where(field => field.Value.offsetL >= 0).Select(field => field.Key));
                }
                else
                {
                    fieldList = new List<string>(fields.Select(field => field.Key));
                }
            }
        
            /// <summary>
            /// Copies each field whose key is catalogued into a new set, retyping IPv4 fields as IP
            /// addresses; fields outside the catalogue are left for the caller to decode.
            /// </summary>
            public Snmp.SnmpSet copy_from_binary(Dictionary<string, RCMTranslator.RCMObject> objects)
            {
                Snmp.SnmpSet instance = new Snmp.SnmpSet();

                int count = 0;
                foreach (KeyValuePair<string, ConfigField> field in fields)
                {
                    if (objects.ContainsKey(field.Key))
                    {
                        instance.Set(field.Key, get(field.Key));
                        if(field.Value.type == ConfigType.IPV4)
                        {
                            instance[field.Key].BaseType = Snmp.SnmpElement.Base.IPAddress;
                        }
                        count++;
                    }
                }

                return instance;
            }

            /// <summary>
            /// Writes each field present in src whose element is ReadWrite and returns the keys
            /// written, in field-table order.
            /// </summary>
            public List<string> copy_to_binary(Snmp.SnmpSet src)
            {
                List<string> returned_fields = new List<string>();

                int count = 0;

                foreach(KeyValuePair<string, ConfigField> field in fields)
                {
                    // should we set it, this is where we test ro-ness
                    if (src.ContainsKey(field.Key))
                    {
                        if (src[field.Key].Access == Snmp.SnmpElement.AccessType.ReadWrite)
                        {
                            object value = src[field.Key].Value;
                            set(field.Key, value);
                            returned_fields.Add(field.Key); // for returning copied values
                            count++;
                        }
                    }
                }

                return returned_fields;
            }

            /// <summary>
            /// Writes one field in the active layout, returning false without writing for an
            /// unknown key or an offset that is negative or past the end of the data. IPv4 values
            /// may be an IPAddress, a string parsed with IPAddress.Parse or a byte array; strings
            /// and binaries are written with the field's length.
            /// </summary>
            public bool set(string key, object value)
            {
                if (!fields.ContainsKey(key)) return false;

                int offset = legacy ? fields[key].offsetL : fields[key].offset;

                if (offset < 0 || offset >= this.data.Length) return false;

                writer.seek(offset);

                switch (fields[key].type)
                {
                    case ConfigType.IPV4:
                        if (value is IPAddress)
                        {
                            writer.write_bytes(((IPAddress)value).GetAddressBytes(), 4);
                        }
                        else if (value is string)
                        {
                            writer.write_bytes(IPAddress.Parse(value as string).GetAddressBytes(), 4);
                        }
                        else
                        {
                            writer.write_bytes((byte[])value, 4);
                        }
                        break;
                    case ConfigType.Binary:
                        writer.write_bytes((byte[])value, fields[key].length);
                        return true;
                    case ConfigType.Byte:
                        writer.write_byte(Convert.ToByte(value));
                        return true;
                    case ConfigType.Int16:
                        writer.write_int16(Convert.ToInt16(value));
                        return true;
                    case ConfigType.Int32:
                        writer.write_int32(Convert.ToInt32(value));
                        break;
                    case ConfigType.SByte:
                        writer.write_sbyte(Convert.ToSByte(value));
                        return true;
                    case ConfigType.SString:
                        writer.write_sstring((string)value, fields[key].length);
                        return true;
                    case ConfigType.UInt16:
                        writer.write_uint16(Convert.ToUInt16(value));
                        return true;
                    case ConfigType.UInt24:
                        writer.write_uint24(Convert.ToUInt32(value));
                        return true;
                    case ConfigType.UInt32:
                        writer.write_uint32(Convert.ToUInt32(value));
                        return true;
                    case ConfigType.ZString:
                        writer.write_zstring((string)value, fields[key].length);
                        return true;
                    case ConfigType.ZBinary:
                        writer.write_bytes((byte[])value, fields[key].length);
                        return true;
                    default:
                        break;
                }
                return false;
            }

            /// <summary>
            /// Reads one field as a boxed value whose type follows the field type: a byte, sbyte or
            /// integer of the field's width, a string, or a byte array, with IPv4 as four bytes.
            /// Returns null for an unknown key or a field with no position in this layout, so
            /// callers reading such fields must expect null.
            /// </summary>
            public object get(string key)
            {
                if (!fields.ContainsKey(key)) return null;
                int offset = legacy ? fields[key].offsetL : fields[key].offset;
                if (offset < 0) return null;

                reader.seek(offset);

                switch (fields[key].type)
                {
                    case ConfigType.IPV4:
                        return reader.read_bytes(4);
                    case ConfigType.Binary:
                        return reader.read_bytes(fields[key].length);
                    case ConfigType.Byte:
                        return reader.read_byte();
                    case ConfigType.Int16:
                        return reader.read_int16();
                    case ConfigType.Int32:
                        return reader.read_int32();
                    case ConfigType.SByte:
                        return (sbyte)(reader.read_byte());
                    case ConfigType.SString:
                        return reader.read_sstring(fields[key].length);
                    case ConfigType.UInt16:
                        return reader.read_uint16();
                    case ConfigType.UInt24:
                        return reader.read_uint24();
                    case ConfigType.UInt32:
                        return reader.read_uint32();
                    case ConfigType.ZString:
                        return reader.read_string(fields[key].length);
                    case ConfigType.ZBinary:
                        return reader.read_zbytes(fields[key].length);
                    default:
                        break;
                }

                return null;
            }

            /// <summary>
            /// Returns the field's position in the active layout, -1 for an unknown key, and also
            /// -1 in legacy mode for a field with no legacy position.
            /// </summary>
            public int offset(string key)
            {
                ConfigField field;
			    if (fields.TryGetValue(key, out field))
                {
                    if (!legacy)
                    {
                        return field.offset;
                    }
                    else
                    {
                        return field.offsetL;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Writes the default of every field that has one; set skips fields with no position in
            /// the active layout. Always returns true.
            /// </summary>
            public bool defaults()
            {
                foreach (KeyValuePair<string, ConfigField> field in fields)
                {
                    if (field.Value.defaultValue != null)
                    {
                        set(field.Key, field.Value.defaultValue);
                    }
                }

                return true;
            }

            /// <summary>
            /// Builds the field table once. Both cursors start at 2 and advance with each field;
            /// explicit increments skip unmapped bytes, and fields added with ignore_ exist only in
            /// the current layout. The final cursors become the minimum lengths. Example:
            /// alt.system.unique_id sits at 3 in both layouts, while system.version sits at 8 in
            /// the current layout and 7 in the legacy one.
            /// </summary>
            public static void init_fields()
            {
                if (fields == null)
                {
                    fields = new Dictionary<string, ConfigField>();
                    int offset = 2;
                    int offsetL = 2;
                    int ignore_ = -1;
                    int length;
                    string key;
                    ConfigType type;
                    object default_;

                    type = ConfigType.Byte;
                    key = "alt.system.unit_kind";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Binary;
                    key = "alt.system.unique_id";
                    default_ = null;
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    // One unmapped byte in the current layout only, shifting every later current
                    // offset by one against the legacy ones.
                    offset++;
                    type = ConfigType.ZString;
                    key = "system.version";
                    default_ = null;
                    length = 11;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.UInt16;
                    key = "alt.system.loader_version";
                    default_ = null;
                    length = 2;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "ipv4.current.address";
                    default_ = null;
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "ipv4.current.router";
                    default_ = null;
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "ipv4.current.mask";
                    default_ = null;
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.ZString;
                    key = "system.unitname";
                    default_ = "";
                    length = 16;
                    // Current-layout only; after it the two layouts skip different numbers of
                    // unmapped bytes, so the current cursor ends at 61 and the legacy one at 52.
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    offsetL += 20;
                    offset += 12;
                    type = ConfigType.Byte;
                    key = "system.sub_device_index";
                    default_ = null;
                    length = 0;
                    // Current-layout only, at offset 61.
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    offset += 2;
                    offsetL += 2;
                    type = ConfigType.Binary;
                    key = "alt.security.password.current";
                    default_ = null;
                    length = 20;
                    // Both passwords and the security options byte exist only in the current
                    // layout, so they are never decoded for legacy blocks.
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Binary;
                    key = "alt.security.password.new";
                    default_ = null;
                    length = 20;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.security.options";
                    default_ = 0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.ZString;
                    key = "alt.eth.mac_tail";
                    default_ = null;
                    length = 8;
                    // Shared again from here: the MAC tail and the VLAN fields exist in both
                    // layouts.
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.eth.vlan.enable";
                    default_ = (Byte)0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "eth.vlan.priority";
                    default_ = (Byte)0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.UInt16;
                    key = "eth.vlan.id";
                    default_ = (Byte)0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    // Four unmapped bytes in both layouts.
                    offset += 4;
                    offsetL += 4;
                    type = ConfigType.Byte;
                    key = "alt.security.reset_code";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.system.licences";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "ipv4.address";
                    default_ = new Byte[4];
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "ipv4.router";
                    default_ = new Byte[4];
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "ipv4.mask";
                    default_ = new Byte[4];
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "notifications.sat_count.warning";
                    default_ = (Byte) 0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    // Twelve unmapped bytes in both layouts.
                    int unknowns = 3 + 1 + 4 + 4;
                    offset += unknowns;
                    offsetL += unknowns;
                    type = ConfigType.Byte;
                    key = "syslog.facility";
                    default_ = (Byte) 0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "alt.syslog.destination.ipv4.1";
                    default_ = new byte[] { 0, 0, 0, 0 };
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "alt.syslog.destination.ipv4.2";
                    default_ = new byte[] { 0, 0, 0, 0 };
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.ZString;
                    key = "snmp.community.public";
                    default_ = "public";
                    length = 16;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    // first set of trap address
                    type = ConfigType.IPV4;
                    key = "alt.snmp.trap.destination.ipv4.1";
                    default_ = new Byte[4];
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "alt.snmp.trap.destination.ipv4.2";
                    default_ = new Byte[4];
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "alt.snmp.trap.destination.ipv4.3";
                    default_ = new Byte[4];
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "alt.snmp.trap.destination.ipv4.4";
                    default_ = new Byte[4];
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "alt.snmp.trap.destination.ipv4.5";
                    default_ = new Byte[4];
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Binary;
                    key = "alt.ntp.ref_id";
                    default_ = null;
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.UInt16;
                    key = "ntp.broadcast.interval";
                    default_ = (UInt16) 0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.UInt16;
                    key = "ntp.multicast.interval";
                    default_ = (UInt16) 0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.IPV4;
                    key = "ntp.multicast.ipv4.address";
                    default_ = new Byte[4] { 224, 0, 0, 1 };
                    length = 4;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    //
                    // some extra keys are associated with what /used to/ be multicast ipv6
                    //
                    type = ConfigType.Byte;
                    // Default 2 sets only the ignore-when-unsynced bit: NTP disabled and no MD5.
                    key = "alt.ntp.flags";
                    default_ = (Byte)2;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.ZBinary;
                    key = "alt.ntp.md5_key.value.1";
                    default_ = Encoding.ASCII.GetBytes("KEY_HERE");
                    length = 8;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.ZBinary;
                    key = "alt.ntp.md5_key.value.2";
                    default_ = Encoding.ASCII.GetBytes("KEY_HERE");
                    length = 8;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.ZBinary;
                    key = "alt.ntp.md5_key.value.3";
                    default_ = Encoding.ASCII.GetBytes("KEY_HERE");
                    length = 8;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.ZBinary;
                    key = "alt.ntp.md5_key.value.4";
                    default_ = new byte[8];
                    length = 8;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.ZBinary;
                    key = "alt.ntp.md5_key.value.5";
                    default_ = new byte[8];
                    length = 8;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.Byte;
                    key = "alt.ptp.flags";
                    // Default 0x81 sets two-step and the extended bit, leaving PTP disabled; it
                    // decodes with delay mechanism 1 and transport 2.
                    default_ = (Byte)0x81;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.Byte;
                    key = "alt.ptp.flags_2";
                    default_ = (Byte) 0x00;
                    length = 0;
                    // flags_2 and gm_identity are current-layout only; with the skips that follow,
                    // both cursors advance by three across this stretch, so the following PTP
                    // fields keep the same distance between the layouts.
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;

                    // fill-in
                    type = ConfigType.Byte;
                    key = "ptp.c37_238.gm_identity";
                    default_ = (Byte)0x00;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    offsetL += 3;
                    offset++;

                    type = ConfigType.SByte;
                    key = "ptp.port.log_pdelay_req_interval.1";
                    default_ = (SByte)1;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.SByte;
                    key = "ptp.port.log_announce_interval.1";
                    default_ = (SByte)1;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.SByte;
                    key = "ptp.port.log_sync_interval.1";
                    default_ = (SByte)1;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "ptp.default.priority_1";
                    default_ = (Byte)0x80;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "ptp.default.priority_2";
                    default_ = (Byte)0x80;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "ptp.default.domain";
                    default_ = (Byte)0x00;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    // One more unmapped byte in the current layout only.
                    offset++;
                    type = ConfigType.SString;
                    key = "host.serial_number";
                    default_ = null;
                    length = 5;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.Byte;
                    key = "alt.function1";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.function2";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    // Low byte of the holdoff; the high byte is a separate current-layout field
                    // further on, so a legacy block always yields the low byte times 10.
                    key = "alt.clock.sync_alarm_holdoff"; // alarm delay
                    default_ = (Byte)0x06;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.Byte;
                    key = "alt.output_config";
                    // Default 0x5E decodes to output types 0, 1 and 0, with output 3 not inverted.
                    default_ = (Byte)0x5E;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.day.1";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.hour.1";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.minute.1";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.second.1";
                    // Output timing defaults: day, hour and minute 0xFF with second 1 decode as
                    // base 3, frequency 1, offset 0; the day byte 0xFF also has bit 7 set, so the
                    // output is not inverted.
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.hundredths.1";
                    default_ = (Byte)0x00;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.UInt24;
                    // Pulse duration is a three-byte field.
                    key = "output.pulse.duration.1";
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.day.2";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.hour.2";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.minute.2";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.second.2";
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.hundredths.2";
                    default_ = (Byte)0x00;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.UInt24;
                    key = "output.pulse.duration.2";
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.day.3";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.hour.3";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.minute.3";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.second.3";
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.output.pulse.hundredths.3";
                    default_ = (Byte)0x00;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.UInt24;
                    key = "output.pulse.duration.3";
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.Byte;
                    key = "alt.localtime.lst_offset.sign";
                    default_ = (Byte)0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.localtime.lst_offset.hour";
                    // Default 12 hours with a positive sign decodes to lst_offset 720.
                    default_ = (Byte)12;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.localtime.lst_offset.minute";
                    default_ = (Byte)0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.Byte;
                    key = "alt.localtime.ldt_offset.sign";
                    default_ = (Byte)0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.localtime.ldt_offset.hour";
                    default_ = (Byte)13;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.localtime.ldt_offset.minute";
                    default_ = (Byte)0;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    // on semantics are somewhat convoluted
                    type = ConfigType.Byte;
                    key = "alt.localtime.ldt_on.sunday";
                    // Default 0x05 decodes to day_of_week 1, instance 5.
                    default_ = (Byte)0x05;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "localtime.ldt_on.month";
                    default_ = (Byte)0x09;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "localtime.ldt_on.time.hour";
                    default_ = (Byte)0x02;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "localtime.ldt_on.time.minute";
                    default_ = (Byte)0x00;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    // off semantics are somewhat convoluted (in reverse)
                    type = ConfigType.Byte;
                    key = "alt.localtime.ldt_off.sunday";
                    // Default 0x01 decodes to day_of_week 1, instance 1.
                    default_ = (Byte) 0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "localtime.ldt_off.month";
                    default_ = (Byte) 0x04;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "localtime.ldt_off.time.hour";
                    default_ = (Byte) 0x03;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "localtime.ldt_off.time.minute";
                    default_ = (Byte) 0x00;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    // GPS surveying mask angle 5-80
                    type = ConfigType.Byte;
                    key = "gps.maskangle";
                    default_ = (Byte) 0x05;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.gnss.atmos_code";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.UInt16;
                    key = "gps.cable_delay";
                    default_ = (UInt16) 30;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.UInt16;
                    key = "alt.switch1";
                    // Default 0xC00B: binary seconds and IEEE 1344 extensions on, serial string
                    // 11.
                    default_ = (UInt16) 0xC00b;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.Byte;
                    key = "serial.bpa.station_id.1";
                    default_ = (Byte) 58;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.serial.bpa.flag";
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);

                    type = ConfigType.Byte;
                    key = "alt.switch2";
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.host.version";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alt.host.eversion";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref offsetL, default_, length);
                    type = ConfigType.Byte;
                    key = "alarms.delay.power";
                    default_ = (Byte)100;
                    length = 0;
                    // Every field from here on exists only in the current layout, so the legacy
                    // minimum length is the cursor after alt.host.eversion.
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;

                    type = ConfigType.Byte;
                    key = "alarms.delay.power_b";
                    default_ = (Byte)100;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;

                    type = ConfigType.Byte;
                    key = "alarms.delay.antenna";
                    default_ = (Byte)30;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;

                    type = ConfigType.Byte;
                    key = "alt.serial.config.flags";
                    // Default 8 decodes to baud code 3 with parity 0.
                    default_ = (Byte)8;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.function3";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.function4";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.switch3";
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.switch4";
                    default_ = (Byte)0x01;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.build";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.release";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.gps_variant";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.UInt16;
                    key = "alt.gps_version";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;

                    //
                    // finally one other legacy foreign GPS oscillator variant field
                    //
                    type = ConfigType.Byte;
                    key = "alt.osc_variant";
                    default_ = null;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;

                    type = ConfigType.Byte;
                    key = "alt.clock.sync_alarm_holdoff_hi"; // high byte for alt.clock.sync_alarm_holdoff
                    // Default 0xFF means the high byte is skipped when decoding.
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.clock.sync_alarm_holdoff_top";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.gps.sn.cutoff";
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.UInt16;
                    key = "alt.suppressible_outputs";
                    // Default 0xFFFF decodes to an all-ones 32-bit mask.
                    default_ = (UInt16)0xFFFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    type = ConfigType.Byte;
                    key = "alt.quality_threshold";
                    // Default 0xFF is past the end of the table, so it decodes to threshold 0.
                    default_ = (Byte)0xFF;
                    length = 0;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;
                    // Fourteen unmapped bytes in the current layout before the register block.
                    offset += 14;
                    type = ConfigType.Binary;
                    key = "alt.t1e1.regs";
                    default_ = new byte[] { 0x00, 0x03, 0x03, 0x01, 0x01, 0x02, 0x02, 0x07, 0x07, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x01 };
                    length = 17;
                    ConfigField.add(fields, key, type, ref offset, ref ignore_, default_, length);
                    ignore_ = -1;

                    // The final cursors become the minimum block lengths checked by
                    // binary_to_config.
                    minLengthLegacy = offsetL;
                    minLength = offset;
                }
            }
        }
    }
}
