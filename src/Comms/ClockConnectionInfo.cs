/*
 * Describes one discovered clock connection: a protocol bit flag, identity, address, serial and
 * login fields, plus helpers that turn device model and firmware text into enums and packed
 * version numbers. Model text, such as a device name followed by a bracketed version list, goes
 * through NewVersionBreakdown. It separates the device text, maps it with ModelFromString and
 * assigns each version to a firmware slot by count and model, and version_to_uint32 packs those
 * strings into integers. CompareTo, Equals and HashString decide when two records describe the
 * same device, after normalise_protocol merges related network protocols. update and
 * update_login_info copy a newer record's fields into an existing one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Comms
{
	public static class ClockProtocol
	{
		/// <summary>
		/// Aliases onto the flag values below, so USB equals ProtocolSerialV3 (2) and
		/// SNMPDesfireUsb equals ProtocolSerialV1 (1).
		/// </summary>
		public const uint USB = ClockConnectionInfo.ProtocolSerialV3, SNMPDesfireUsb = ClockConnectionInfo.ProtocolSerialV1;
	}

	public class ClockConnectionInfo : IComparable<ClockConnectionInfo>,IEquatable<ClockConnectionInfo>
	{
		/// <summary>
		/// Each protocol is a distinct power-of-two bit, so a value can be tested against the
		/// composite masks with a bitwise AND; for example ProtocolSerial is 1|2 = 3 and ProtocolV3
		/// is 2|16 = 18. DeviceType and normalise_protocol switch on exact values, so a combined
		/// mask stored in protocol reaches their default branches.
		/// </summary>
		public const uint
			ProtocolSerialV1 = 1,
			ProtocolSerialV3 = 2,
			ProtocolNetworkV1 = 4,
			ProtocolNetworkV2 = 8,
			ProtocolNetworkV3 = 16,
			ProtocolBootLoader = 32,
			ProtocolBootLoader2 = 64,
			ProtocolSerialBT = 128,
			ProtocolTCPV3 = 256,

			ProtocolNetwork = ProtocolNetworkV1 | ProtocolNetworkV2 | ProtocolNetworkV3 | ProtocolBootLoader |
							  ProtocolBootLoader2 | ProtocolTCPV3,

			ProtocolSerial = ProtocolSerialV1 | ProtocolSerialV3,
			ProtocolAny = ProtocolSerial | ProtocolNetwork | ProtocolSerialBT,
			ProtocolWorking = ProtocolSerial | ProtocolNetworkV1 | ProtocolNetworkV2 | ProtocolNetworkV3,

			ProtocolV3 = ProtocolSerialV3 | ProtocolNetworkV3;

		/// <summary>
		/// Role names for single protocol bits: Serial is 2, Network is 16, and IRIGB shares the
		/// ProtocolSerialBT value 128.
		/// </summary>
		public static class DeviceProtocol
		{
			public const uint Serial = ProtocolSerialV3, Legacy = ProtocolNetworkV1, Encrypted = ProtocolNetworkV2,
				Network = ProtocolNetworkV3, TFTP = ProtocolBootLoader2, IRIGB = ProtocolSerialBT;
		}

		/// <summary>
		/// Holds the protocol flag. CompareTo and HashString read it through normalise_protocol,
		/// and DeviceType reads it by exact match.
		/// </summary>
		uint protocol = 0;
		string clockId = null;
		string authId = null;
		string remoteAddress = null;
		/// <summary>
		/// Address the device reported about itself; ReportedAddress falls back to remoteAddress
		/// while this is null.
		/// </summary>
		string reportedAddress = null;
		string localAddress = null;
        bool broadcastOnly;
        string productCode = null;
        string moduleSerial = null;
		string clockSerial = null;

		string name = null;
		string model = null;
		string status = null;

		bool supervisorMode = false;
		bool insecure = false;
        string fnversion = null;

        uint engineBoots = 0;
        /// <summary>
        /// Difference between the engine time last set and Helpers.Seconds at that moment, added
        /// back on every read of EngineTime.
        /// </summary>
        double engineTimeOffset = 0;


        /// <summary>
        /// Symmetric check: identical models match, and so do the E/G variants of NTS02 and of
        /// NTS03, and PTP_TRANSLATOR with TTM01G. Every other pair, including different NTS
        /// generations, returns false.
        /// </summary>
        public static bool ModelsAreCompatible(ModelType a, ModelType b)
        {
            if (a == b) return true;

            if (a == ModelType.NTS02E && b == ModelType.NTS02G) return true;
            if (a == ModelType.NTS02G && b == ModelType.NTS02E) return true;
            if (a == ModelType.NTS03E && b == ModelType.NTS03G) return true;
            if (a == ModelType.NTS03G && b == ModelType.NTS03E) return true;

            if (a == ModelType.PTP_TRANSLATOR && b == ModelType.TTM01G) return true;
            if (a == ModelType.TTM01G && b == ModelType.PTP_TRANSLATOR) return true;

            return false;
        }
        /// <summary>
        /// Normalises free text into a model and a numeric suffix. Example: "nts-03g/p2" becomes
        /// "NTS03G/P2" after upper-casing and removing spaces, '-' and '+'; the "/P2" suffix sets
        /// the second item to 2, and "NTS03G" selects NTS03G. Unrecognised text yields UNKNOWN,
        /// with the suffix number still returned.
        /// </summary>
        public static Tuple<ModelType, int> ModelFromString(string input)
        {
			input = input.ToUpperInvariant().Trim().Replace(" ","").Replace("-","").Replace("+","");

			int extra = 0;

			// this handles a really nasty bug.  NTSXXG[LDR] means bootloader
			if (input.Contains('[')) input = input.Split('[').First().Trim();
			
			// Only a two-part split whose second part starts with P is treated as a suffix. Any
			// other slash stays in the text, which then matches no case and gives UNKNOWN. A
			// non-numeric suffix leaves extra at 0, since TryParse writes 0 on failure.
			if (input.Contains('/'))
			{
				var x = input.Split('/');
				if (x.Length == 2 && x.Last().StartsWith("P"))
				{
					input = x.First().Trim();
					int.TryParse(x.Last().Substring(1),out extra);
				}
			}
			
			// Several aliases, some of them spelled-out long names, map to the same model.
			// Matching is on the fully normalised text, so case, spaces and dashes in the input do
			// not matter.
			switch (input)
            {
				case "NTS02E":
				case "NTSXXE":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.NTS02E, extra);
                case "NTS03E":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.NTS03E, extra);
				case "NTS02G":
				case "NTSXXG":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.NTS02G, extra);
				case "NTS03G":
				case "SATECHGMCPLUSGRANDMASTERCLOCK":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.NTS03G, extra);
				case "OSA52":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.OSA52, extra);

				case "SYNCMASTER":
				case "MULTISYNC":
				case "TNC100":
				case "TSC100":
				case "SATECHGMCCOMPACTGRANDMASTERCLOCK":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.MULTISYNC, extra);

				case "TCGRECOVERY":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCGRECOVERY, extra);
				case "TCG02E":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCG02E, extra);
				case "TCG02EMPH":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCG02E_MPH, extra);
				case "TCG02ET1E1":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCG02E_T1E1, extra);
				case "TCG01E":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCG01E, extra);
				case "TCG02G":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCG02G, extra);
				case "TCG02GMPH":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCG02G_MPH, extra);
				case "TCG02GT1E1":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCG02G_T1E1, extra);
				case "TCG01G":
				case "SATECHGMCUNIVERSALGRANDMASTERCLOCK":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCG01G, extra);
				case "TCG08E":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TCG08E, extra);
				case "RCMV2":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.RCMV2, extra);
				case "CM300":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.CM300, extra);
                // The recovery and N1 forms are grouped with TTM01E, while TTM02E and TTM02G are
                // grouped with TTM01G.
                case "TTMRECOVERY": case "TTM01E": case "N1":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TTM01E, extra);
				case "TTM01G": case "TTM02E": case "TTM02G":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.TTM01G, extra);
				case "PTPTRANSLATOR":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.PTP_TRANSLATOR, extra);
				case "PTPRP":
				case "PRPTP":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.PRPTP, extra);
				
				case "IRIGBTESTER":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.IRIGBTESTER, extra);

				case "NTS100":
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.NTS100, extra);


				default:
					return new Tuple<ModelType, int>(ClockConnectionInfo.ModelType.UNKNOWN, extra);
			}
		}
		
		/// <summary>
		/// Device models recognised by the parsing helpers; UNKNOWN is the fallback for text that
		/// ModelFromString does not match.
		/// </summary>
		public enum ModelType
		{
			NTS02E,
			NTS03E,
			NTS02G,
			NTS03G,
			OSA52,
			MULTISYNC,
			
			TCGRECOVERY,
			TCG02E,
			TCG02E_MPH,
			TCG02E_T1E1,
			TCG01E,
			TCG02G,
			TCG02G_MPH,
			TCG02G_T1E1,
			TCG01G,
			TCG08E,
			RCMV2,
			
			TTM01E,
			TTM01G,
			PTP_TRANSLATOR,

			CM300,
			PRPTP,
			IRIGBTESTER,

			NTS100,
			NTS01B1,
			UNKNOWN
		}

        public List<Tuple<uint, uint>> subDeviceVersions = new List<Tuple<uint, uint>>();

		/// <summary>
		/// A new record requires detail and has a pass count of 1. update can clear requireDetail
		/// but never set it again.
		/// </summary>
		bool requireDetail = true;
		uint passCount = 1;
		/// <summary>
		/// Splits a device/version string into a model, an optional sub-device number and named
		/// firmware version strings. The numeric properties at the end convert each string again on
		/// every read.
		/// </summary>
		public class NewVersionBreakdown
		{
			public ModelType device = ModelType.UNKNOWN;
			public int subDevice = 0;
			public string netVerString;
			public string extVerString;
			public string hostVerString;
			public string gpsVerString;
			public string ldrVerString;
			public string oscVerString;
			public string fpgaVerString;
			/// <summary>
			/// The device text ends at the first '[' (trailing spaces trimmed) or, without a
			/// bracket, at the first space; the rest is the version list. Example: "NTS03G
			/// [1.02,2.01,1.0]" gives dev "NTS03G" and three versions.
			/// </summary>
			public NewVersionBreakdown(string input)
			{
				int idx;
				string dev;

				if ((idx = input.IndexOf('[')) != -1)
					dev = input.Substring(0, idx).TrimEnd();
				else
					dev = input.Split(' ')[0];

				// Case-sensitive test on the raw device text, made before the text is normalised.
				// It changes the slot order for two- and three-item version lists.
				bool recovery = dev.Contains("Recovery");

				var versions = input.Substring(dev.Length)
					.Trim(new [] { ' ', '[', ']'})
					.Split(',');
				// With no comma after the device text, the list is split on '/' instead, so
				// "TCG02E 1.2/3.4" also yields two versions. A single version with neither
				// separator stays one item.
				if ((input.Substring(dev.Length).Count(x=>x==',')) == 0)
				{
					versions = input.Substring(dev.Length).Trim().Split('/');
				}


				try
				{
					string sub = "";
					// A slash in the device text carries a sub-device number. Digits are
					// accumulated left to right after skipping any leading non-digits, and the
					// first non-digit after a digit stops the scan: "P12a3" gives 12, and "P"
					// alone gives 0. Only the part before the slash reaches ModelFromString.
					if (dev.Contains('/'))
					{
						sub = dev.Split('/')[1];
						dev = dev.Split('/')[0];
					}
					subDevice = 0;
					for (int i = 0; i < sub.Length; i++)
					{
						if (sub[i] >= '0' && sub[i] <= '9')
						{
							subDevice *= 10;
							subDevice += sub[i] - '0';
						}
						else if (subDevice != 0)
							break;
					}

				}
				catch (Exception)
				{
					subDevice = 0;
				}

				device = ModelFromString(dev).Item1;
				

				versions = versions.Select(x => x.Trim()).ToArray();
				Array.ForEach(versions, x=>x.Trim());

				// Slots are chosen by how many versions there are and, for some counts, by model.
				// Example: three versions for NTS03G fill net, GPS and loader, while the same
				// count for TCG02E fills host, net and GPS.
				switch (versions.Length)
				{
					case 1:
						netVerString = versions[0];
						break;
					case 2:
						// note:1 this is the ONLY place we allow the version of the network processor to explicitly come before the PIC version
						// NTSXXE[FW]		- n/a
						// NTS02E[FW,LDR]	- n/a
						// NTS03E[FW,LDR]	- NTS03E[FW,LDR]
						// NTSXXG[FW]		- n/a
						// TTM01G[FW,LDR]	- PTP[FW,LDR] 1.07.107 - TTM has a bootloader, PTP 1.07 does not
						// RCM[FW,LDR]		- n/a
						// TTM Rec[FW,LDR]	- n/a
						// ALVOLIO[FW,LDR]	- n/a
						if (device == ModelType.TTM01G || device == ModelType.PTP_TRANSLATOR
							|| device == ModelType.IRIGBTESTER
							|| device == ModelType.NTS03E || device == ModelType.NTS02E
							|| device == ModelType.NTS03G || device == ModelType.NTS02G)
                        {
                            netVerString = versions[0];
                            ldrVerString = versions[1];
                        }
						else if (recovery && versions[0].First() >= '0' && versions[0].First() <= '9')
						{
							netVerString = versions[0];
							ldrVerString = versions[1];
						}
						else
						{
							// Used for the remaining models, and for recovery lists whose first
							// version starts with a non-digit: host version first, then net.
							hostVerString = versions[0];
							netVerString = versions[1];
						}
						break;
					case 3:
						// A recovery list of three reads as host, net, loader whatever the model,
						// because this test runs before the model checks.
						if (recovery)
						{
							hostVerString = versions[0];
							netVerString = versions[1];
							ldrVerString = versions[2];
						}
						else if (device == ModelType.TCG01E || device == ModelType.TCG02E
							|| device == ClockConnectionInfo.ModelType.TCG02E_MPH || device == ClockConnectionInfo.ModelType.TCG02E_T1E1)
						{
							hostVerString = versions[0];
							netVerString = versions[1];
							gpsVerString = versions[2];
						}
						else if (device == ModelType.PRPTP)
						{
							// PRPTP lists carry an FPGA version between net and loader.
							netVerString = versions[0];
							fpgaVerString = versions[1];
							ldrVerString = versions[2];
							
						}
						else
						{
							netVerString = versions[0];
							gpsVerString = versions[1];
							ldrVerString = versions[2];
						}
						break;
					case 4:
						// Only the top-level NTS03G (sub-device 0) puts net first and has an ext
						// slot. A sub-device, or any other model, puts host first.
						if (device == ModelType.NTS03G && subDevice == 0)
						{
							netVerString = versions[0];
							extVerString = versions[1];
							gpsVerString = versions[2];
							ldrVerString = versions[3];
						}
						else
						{

							hostVerString = versions[0];
							netVerString = versions[1];
							gpsVerString = versions[2];
							ldrVerString = versions[3];
						}
						break;
					case 5:
						// Five items add an oscillator slot: after ext for top-level NTS03G,
						// otherwise directly after host.
						if (device == ModelType.NTS03G && subDevice == 0)
						{
							netVerString = versions[0];
							extVerString = versions[1];
							oscVerString = versions[2];
							gpsVerString = versions[3];
							ldrVerString = versions[4];
						}
						else
						{
							hostVerString = versions[0];
							oscVerString = versions[1];
							netVerString = versions[2];
							gpsVerString = versions[3];
							ldrVerString = versions[4];
						}
						break;
				}

				uint build = 0;
				// decode the network version into uint
				if (netVerString != null)
				{
					try
					{
						char separator = netVerString.First(x => x > '9');
						uint[] verbits = netVerString.Split('.', separator).Select(x => x.Length > 0 ? Convert.ToUInt32(x) : 0).ToArray();
						if (verbits.Length > 0)
							build |= verbits[0] << 24;
						if (verbits.Length > 1)
						{
							build |= verbits[1] << 16;
							build |= ((uint)separator) << 8;
						}
						if (verbits.Length > 2)
							build |= verbits[2];
					}
					catch (Exception)
					{
						build = 3 << 24 | 0 << 16 | 'r' << 8 | 0;
					}
				}

			}
			/// <summary>
			/// Lists only the non-null slots, in the fixed order Clk, Net, GPS, FPGA, Axm, Ldr,
			/// Ext, joined with ", ". For example, host 1.2 and net 3.4 give "Clk:1.2, Net:3.4",
			/// and no slots give an empty string.
			/// </summary>
			public override string ToString()
            {
			    var sb = new StringBuilder();
			    if (hostVerString != null) sb.AppendFormat("{0}Clk:{1}", sb.Length > 0 ? ", " : "", hostVerString);
			    if (netVerString != null) sb.AppendFormat("{0}Net:{1}", sb.Length > 0 ? ", " : "", netVerString);
			    if (gpsVerString != null) sb.AppendFormat("{0}GPS:{1}", sb.Length > 0 ? ", " : "", gpsVerString);
				if (fpgaVerString != null) sb.AppendFormat("{0}FPGA:{1}", sb.Length > 0 ? ", " : "", fpgaVerString);
			    if (oscVerString != null) sb.AppendFormat("{0}Axm:{1}", sb.Length > 0 ? ", " : "", oscVerString);
			    if (ldrVerString != null) sb.AppendFormat("{0}Ldr:{1}", sb.Length > 0 ? ", " : "", ldrVerString);
			    if (extVerString != null) sb.AppendFormat("{0}Ext:{1}", sb.Length > 0 ? ", " : "", extVerString);
			    return sb.ToString();
            }
			
            private static bool is_alpha(char c)
            {
                return ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));
            }
            
            /// <summary>
            /// Formats a packed version by reading bytes most significant first. A byte of 'a' (97)
            /// or above prints as that character; a lower byte prints as a number, dotted when the
            /// previous output was a number. Bytes 0 and 1 always print, and a later lower byte
            /// prints only when it or a byte below it is non-zero. Example: 0x0102720A gives
            /// "1.2r10", 0x01020000 gives "1.2", and 0 gives "unknown".
            /// </summary>
            public static string uint32_to_version(uint input)
			{
				var sb = new StringBuilder();
				byte[] bytes = new byte[] { (byte)((input >> 24) & 0xff), (byte)((input >> 16) & 0xff), (byte)((input >> 8) & 0xff), (byte)((input) & 0xff) };
				bool lastWasNum = false;
				if (input == 0) return "unknown";
				for (int i = 0; i < 4; i++)
				{
					if (bytes[i] >= 'a')
					{
						sb.Append((char)bytes[i]);
						lastWasNum = false;
					}
					else if(i < 2 || (input & ((1u << (4 - i) * 8)-1)) != 0)
					{
						sb.AppendFormat("{0}{1}", lastWasNum ? "." : "", bytes[i]);
						lastWasNum = true;
					}
				}

				return sb.ToString();
			}
			
            /// <summary>
            /// Packs a version string into up to four bytes, most significant first, so versions
            /// with the same layout compare in component order. Each digit run becomes one byte, a
            /// letter becomes its own byte, and the result is shifted left to fill unused low
            /// bytes. Example: "2.01" gives 0x02 then 0x01, shifted by 16 to 0x02010000. Null or
            /// empty input gives 0.
            /// </summary>
            public static uint version_to_uint32(string input)
            {
                bool prefix = false;

                uint rv = 0;
                uint tmp = 0; // accumulator ...
                byte chars = 0;
                byte digits = 0;
                if (input == null || input.Length == 0)
                    return 0;
                // After the leading letter is dropped, ".unknown" packs as 0. A single '-' joins
                // the two halves and turns on prefix mode, and text with no letters gets an
                // uppercase R appended. Example: "F2.01" becomes "2.01R" and packs to 0x02015200.
                if (input[0] == 'F' || input[0] == 'E' || input[0] == 'D')
				{ 
					// we chop off the F,E,D the ignore case on Preliminary vs Release values
					input = input.Substring(1);
					if (input == ".unknown")
						input = "0"; 
					else {
	                    var tmps = input.Split('-');
	                    if(tmps.Length == 2)
	                    {
	                        prefix = true;
	                        input = tmps[0] + tmps[1];
	                    }	
	                    else if(tmps[0].Count(x => is_alpha(x)) == 0) 
	                        input = tmps[0] + "R"; // somewhere we lost the R ... so we add it back ...
	                    else 
	                        input = tmps[0];
					}
                }
                // Example with prefix mode: "F1.07-R107" becomes "1.07R107". The '.' stores 1; 'R'
                // first flushes 7 and then stores 'r', since prefix mode maps R to 'r' and D to
                // 'b'; the trailing digits store 107, giving 0x0107726B.
                foreach (char x in input)
                {
                    if (x >= '0' && x <= '9')
                    {
                        tmp *= 10;
                        tmp += (byte)(x - '0');
                        digits++;
                    }
                    else if(is_alpha(x))
                    {
                        // A letter straight after digits first flushes the pending number as its
                        // own byte, so "07R" yields two bytes: 7 and the letter.
                        if (digits > 0) { rv <<= 8; rv |= tmp; chars++; }

                        if (prefix && x == 'D')
                            tmp = (byte)'b';
                        else if (prefix && x == 'R')
                            tmp = (byte)'r';
                        else
                            tmp = (byte)x;

                        rv <<= 8;
                        rv |= tmp;
                        tmp = 0;
                        chars++;
                        digits = 0;
                    }
                    else if (x == '.')
                    {
                        // A dot always stores the accumulator, even with no digits before it, so
                        // ".." adds zero bytes.
                        rv <<= 8;
                        rv |= tmp;
                        tmp = 0;
                        digits = 0;
                        chars++;
                    }
                }

                if (digits > 0) 
				{
					rv <<= 8; 
					rv |= tmp; 
					chars++; 
				}

                // Moves the packed bytes to the top so shorter strings compare as if padded with
                // zeros; two components end up in the upper two bytes.
                rv <<= (4 - chars ) * 8;
                return rv;
            }

			/// <summary>
			/// Collapses related models into one representative per family. The NTS models and
			/// OSA52 give NTS02E, MULTISYNC and NTS100 give MULTISYNC, and the E and G TCG groups
			/// give TCG01E and TCG01G, with RCMV2 in the G group. Anything else, UNKNOWN included,
			/// returns itself.
			/// </summary>
			public ModelType DeviceClass
			{
				get
				{
					switch (device)
					{
						case ModelType.NTS02E: case ModelType.NTS03E:
						case ModelType.NTS02G: case ModelType.NTS03G:
						case ModelType.OSA52:
							return ModelType.NTS02E;
						case ModelType.MULTISYNC: case ModelType.NTS100:
							return ModelType.MULTISYNC;

						case ModelType.TCGRECOVERY: case ModelType.TCG02E: case ModelType.TCG02E_MPH: case ModelType.TCG02E_T1E1: case ModelType.TCG01E: case ModelType.TCG08E:
							return ModelType.TCG01E;

						case ModelType.TCG02G: case ModelType.TCG02G_MPH: case ModelType.TCG02G_T1E1: case ModelType.TCG01G: case ModelType.RCMV2:
							return ModelType.TCG01G;

						case ModelType.UNKNOWN: default:
							return device;
					}
				}
			}
			
			/// <summary>
			/// Each numeric version property repacks its string with version_to_uint32 on every
			/// read, so an absent slot reads as 0.
			/// </summary>
			public uint hostVersion
			{
				get{ return version_to_uint32(hostVerString); }
			}
			
			public uint netVersion
			{
				get{ return version_to_uint32(netVerString); }
			}
			public uint extVersion
			{
				get { return version_to_uint32(extVerString); }
			}
			
			public uint gpsVersion
			{
				get{ return version_to_uint32(gpsVerString); }
			}
			
			public uint loaderVersion
			{
				get{ return version_to_uint32(ldrVerString); }
			}
			
			public uint oscillatorVersion
			{
				get{ return version_to_uint32(oscVerString); }
			}
			
			public uint fpgaVersion
			{
				get{ return version_to_uint32(fpgaVerString); }
			}

        }
		
		public bool RequireDetail
		{
			get { return requireDetail; }
			set { requireDetail = value; }
		}

		/// <summary>
		/// Only protocol and clock id are set here. The clock id has no setter and changes
		/// afterwards only through the update methods, and only for serial protocols.
		/// </summary>
		public ClockConnectionInfo(uint newProtocol, string newId)
        {
            protocol = newProtocol;
            clockId = newId;
        }

		public uint Protocol
        {
            get { return protocol;  }
            set { protocol = value; }
        }

        public string ClockId
        {
            get { return clockId; }
        }
        
		public string AuthID
        {
            get{ return authId; }
            set{ authId = value; }
        }

        /// <summary>
        /// Falls back to RemoteAddress while no reported address has been set.
        /// </summary>
        public string ReportedAddress
        {
            get { return (reportedAddress != null) ? reportedAddress : remoteAddress; }
			set { reportedAddress = value; }
		}
		public string RemoteAddress
		{
			get { return remoteAddress; }
			set { remoteAddress = value; }
		}

		public string LocalAddress
        {
            get { return localAddress; }
            set { localAddress = value; }
        }

        public bool LocalNetwork { get; set; }

		public string ProductCode
		{
			get{ return productCode; }
			set{ productCode = value; }
		}

		public bool BroadcastOnly
		{
			get{ return broadcastOnly; }
			set{ broadcastOnly = value; }
		}

        public string fnVersion
        {
            get { return fnversion; }
            set { fnversion = value; }
        }

        /// <summary>
        /// Stored as an offset from Helpers.Seconds so the value keeps counting. Setting 1000 when
        /// Helpers.Seconds is 400 stores 600, and a read when it is 450 returns 1050. The sum is
        /// truncated to int.
        /// </summary>
        public int EngineTime
        {
            get { return (int)(Helpers.Seconds + engineTimeOffset); }
            set { engineTimeOffset = value - Helpers.Seconds; }
        }

        public uint EngineBoots
        {
            get{ return engineBoots;}
            set {engineBoots = value;}
        }

		public string Name
        {
            get { return name; }
            set { name = value; }
        }
		public string Model// possibly a sensible candidate for and enum, given the small number of models ... 
        {
            get { return model; }
            set { model = value; }
        }
        /// <summary>
        /// Matches the protocol exactly, not by bit test. NetworkV2 chooses by whether the model
        /// text contains "TCG". The V3 protocols parse the model text with NewVersionBreakdown and
        /// return the enum name, for example "TTM01G".
        /// </summary>
        public string DeviceType
        {
            get
            {
                switch (protocol)
                {
                    case Comms.ClockConnectionInfo.ProtocolNetworkV1:
                        return "RCMv1";
                    case Comms.ClockConnectionInfo.ProtocolNetworkV2:
                        return (model.Contains("TCG")) ? "TCG" : "TTMv1";
                    case Comms.ClockConnectionInfo.ProtocolSerialV3: 
                    case Comms.ClockConnectionInfo.ProtocolNetworkV3:
						var version = new NewVersionBreakdown(model);
						return version.device.ToString();
					case Comms.ClockConnectionInfo.ProtocolBootLoader:
					case Comms.ClockConnectionInfo.ProtocolBootLoader2:
						return "Loader";
					default:
                        return "Unknown";
                }
            }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }


        public string ModuleSerial
        {
			get { return moduleSerial; }
            set { moduleSerial = value; }
        }
		public string ClockSerial
        {
			get { return clockSerial; }
            set { clockSerial = value; }
        }

        public uint PassCount
        {
            get { return passCount; }
            set { passCount = value; }
        }
		
		public bool Insecure
		{
			get { return insecure; }
			set { insecure = value; }
		}
		
		public bool SupervisorMode
		{
			get { return supervisorMode; }
			set { supervisorMode = value; }
		}
		/// <summary>
		/// Orders serial strings. Null sorts before any string, and two nulls are equal. Leading
		/// spaces and zeros are skipped, inner spaces are ignored, and the first differing
		/// character decides by char difference. When one side runs out, the side with characters
		/// left is greater. Example: "00MC 100" equals "MC100", and "12" sorts before "123".
		/// </summary>
		public static int CompareSerial(string serialA, string serialB)
		{
			// force null to -infinity
			if (serialA == null || serialB == null)
				return (serialA == serialB) ? 0 : serialA == null ? -1 : 1;
			
			int aStart = 0, bStart = 0;

			while (aStart < serialA.Length && " 0".Contains(serialA[aStart])) aStart++; // deal with leading zeros
			while (bStart < serialB.Length && " 0".Contains(serialB[bStart])) bStart++; // deal with leading zeros
			
			while (aStart < serialA.Length && bStart < serialB.Length)
			{
				if (serialA[aStart] == ' ') aStart++; // skip over spaces in string -- MCxxxx == MC 100, etc ..
				else if (serialB[bStart] == ' ') bStart++;
				else if (serialA[aStart] != serialB[bStart])
					return serialA[aStart] - serialB[bStart];
				else {aStart++;bStart++;}
			}

			if (aStart == serialA.Length && bStart == serialB.Length) return 0;

			return (aStart != serialA.Length) ? 1 : -1;

		}


		// grossness -- this is used to unify connections from different routes
		// this will fail for devices with a fake clockid -- BROADCAST and NTP!
		private static uint normalise_protocol(uint p)
        {
            // NetworkV1, NetworkV2 and both bootloader protocols collapse to NetworkV2, so one
            // device seen through any of them compares and hashes as the same; the serial and
            // NetworkV3 values map to themselves.
            switch (p)
            {
                case ProtocolSerialV1: return ProtocolSerialV1;
                case ProtocolNetworkV1:
                case ProtocolNetworkV2:
				case ProtocolBootLoader:
				case ProtocolBootLoader2:
					return ProtocolNetworkV2;
                case ProtocolSerialV3: return ProtocolSerialV3;
                case  ProtocolNetworkV3: return ProtocolNetworkV3 ;
				// not normalising the TCP protocol ... 
                default: return p;
            }
        }
		
		/// <summary>
		/// Equality means CompareTo returns 0, so it follows the same address, module-serial and
		/// clock-id rules.
		/// </summary>
		public bool Equals(ClockConnectionInfo obj)
		{
			return CompareTo(obj) == 0;
		}
		
		/// <summary>
		/// Builds key text from the normalised protocol, the clock id and RemoteAddress. The clock
		/// id is written as hyphen-separated hex of its characters, so "AB" appears as 41-42, and a
		/// null id appears as "null".
		/// </summary>
		public string HashString
        {
            get
            {
                if (clockId == null)
                    return string.Format("{0}:{1}:{2}", normalise_protocol(protocol), "null", RemoteAddress.ToString());
                return string.Format("{0}:{1}:{2}",normalise_protocol(protocol), BitConverter.ToString(clockId.Select(x => (byte)x).ToArray()), RemoteAddress.ToString());
            }
        }
        public override int GetHashCode()
        {
            return normalise_protocol(protocol).GetHashCode(); // the protocol alone: CompareTo finds equal module serials equal whatever the clock id or address
        }

        /// <summary>
        /// Ordering steps: normalised protocol first. Then, for serial protocols, matching remote
        /// addresses mean equal. Next, if both sides have a module serial, CompareSerial decides.
        /// Otherwise a null clock id sorts first, two null ids fall back to the remote address, and
        /// two ids compare as strings.
        /// </summary>
        public int CompareTo(ClockConnectionInfo other)
        {

			int rv;
			
			uint thisP = normalise_protocol(protocol);
			uint otherP = normalise_protocol(other.Protocol);
			
			if ((rv = thisP.CompareTo(otherP)) != 0) 
				return rv;
			
			if ((thisP & (ProtocolSerialV3|ProtocolSerialV1)) != 0 && remoteAddress.CompareTo(other.RemoteAddress) == 0) 
				return 0;
			
			if (moduleSerial != null && moduleSerial.Length > 0 && other.moduleSerial != null && other.moduleSerial.Length > 0)
				return CompareSerial(moduleSerial, other.moduleSerial);
			
			
            if (clockId == null && other.clockId != null) return -1;
            if (clockId != null && other.clockId == null) return 1;

			if (clockId == null && other.clockId == null)
				return remoteAddress.CompareTo(other.remoteAddress);
			
            return clockId.CompareTo(other.clockId);
        }
        /// <summary>
        /// Merges a newer record for the same device into this one. Most fields are overwritten
        /// outright, null values included.
        /// </summary>
        public void update(ClockConnectionInfo other)
        {
			protocol = other.protocol;			
			RemoteAddress = other.RemoteAddress;
			ReportedAddress = other.ReportedAddress;
            LocalAddress = other.LocalAddress;
            Model = other.Model;
			// We can see this being stupid with TSCs
			if (other.Name.ToString().Contains(other.ClockSerial ?? "")) 
				Name = other.Name;
			else
			{
				// Names that do not already contain the clock serial get it prepended: serial
				// "1234" and name "Clock A" give "1234 : Clock A". A null serial counts as
				// contained, so the name is copied unchanged.
				Name = other.ClockSerial + " : " + other.Name;
			}
            Status = other.Status;
            fnVersion = other.fnVersion;
            PassCount = other.PassCount;
			ModuleSerial = other.ModuleSerial;
			
			// The clock serial is replaced only by a non-null value, so a known serial survives an
			// update without one.
			if (other.clockSerial != null && clockSerial != other.clockSerial)
				clockSerial = other.clockSerial;
			
			// Tested after protocol has been overwritten above, so the incoming protocol decides
			// whether the clock id is copied; only serial connections adopt it.
			if ((protocol & (ProtocolSerialV3|ProtocolSerialV1)) != 0)
            	clockId = other.clockId;
            Insecure = other.Insecure;

			BroadcastOnly = other.BroadcastOnly;
			ProductCode = other.ProductCode;
			
			// Detail can be switched off by an update but never switched back on.
			if (RequireDetail)
				RequireDetail = other.RequireDetail;
		}
		/// <summary>
		/// Narrower merge covering protocol, model, name, version, pass count, security flag,
		/// module serial, product code, and clock id and clock serial under the same rules as
		/// update. Addresses, status, the broadcast flag and RequireDetail stay as they were.
		/// </summary>
		public void update_login_info(ClockConnectionInfo other)
		{
			protocol = other.protocol;
			Model = other.Model;
			if (other.Name.ToString().Contains(other.ClockSerial ?? "")) 
				Name = other.Name;
			else
			{
				Name = other.ClockSerial + " : " + other.Name;
			}
			
            fnVersion = other.fnVersion;
            PassCount = other.PassCount;
            Insecure = other.Insecure;
			ModuleSerial = other.ModuleSerial;
			ProductCode = other.ProductCode;
			if ((protocol & (ProtocolSerialV3|ProtocolSerialV1)) != 0)
            	clockId = other.clockId;
			if (other.clockSerial != null && clockSerial != other.clockSerial)
				clockSerial = other.clockSerial;
		}
	}
}
