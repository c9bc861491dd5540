/*
 * Holds T1/E1 line settings: a shared mode, two frequency settings (p13, p14) and two port setting
 * groups (p15, p16). It converts them between a text dictionary, an SNMP set and a 17-byte
 * register image. from_simple and from_snmp overwrite only the fields whose keys they recognize.
 * They then call validate_and_fill_registers, which coerces each field to a value the mode allows,
 * encodes every field into the registers array, and returns false if anything was coerced.
 * from_registers goes the other way: it decodes the bytes into the fields and returns them through
 * to_snmp. The fields and the registers array persist between calls, so each call starts from what
 * the previous one left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Comms
{
	internal partial class T1E1Regs
	{
		/// <summary>
		/// mode applies to both ports and steers every validation and encoding choice. Each p15
		/// field is stored in a 1xx register and each p16 field in the matching 0xx register.
		/// </summary>
		private Mode mode;
		private Frequency p13Frequency;
		private Frequency p14Frequency;
		private Framing p15Framing;
		private Framing p16Framing;
		private Encoding p15Encoding;
		private Encoding p16Encoding;
		private Waveform p15WaveformShaper;
		private Waveform p16WaveformShaper;
		private Impedance p15ImpedanceMatching;
		private Impedance p16ImpedanceMatching;
		private FillPattern p15FillPattern;
		private FillPattern p16FillPattern;
		private bool p15HighImpedanceOutput;
		private bool p16HighImpedanceOutput;
		private bool p15LongHaul;
		private bool p16LongHaul;
		private bool p15SynchronousActionsStatusMessage;
		private bool p16SynchronousActionsStatusMessage;

		/// <summary>
		/// Only the first character counts, case-insensitively: text starting with E gives E1, J
		/// gives J1, and anything else gives T1. An empty string throws IndexOutOfRangeException.
		/// </summary>
		private Mode string_to_mode(string val)
		{
			char firstChar = val.ToUpper()[0];

			if (firstChar == 'E')
				return Mode.E1;
			else if (firstChar == 'J')
				return Mode.J1;

			return Mode.T1;
		}

		/// <summary>
		/// Parses the text before the first space as a number in the invariant culture. Below 2
		/// gives F1_544, below 3 gives F2_048, and 3 or more or unparsable text gives F10. Example:
		/// '2.048 MHz' parses to 2.048 and maps to F2_048, while '10 MHz' parses to 10, fails both
		/// bounds and yields F10.
		/// </summary>
		private Frequency string_to_frequency(string val)
		{
			double megahertz;

			if (double.TryParse(val.Split(' ')[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out megahertz))
			{
				if (megahertz < 2)
					return Frequency.F1_544;
				else if (megahertz < 3)
					return Frequency.F2_048;
			}

			return Frequency.F10;
		}

		private Framing string_to_framing(string val)
		{
			// Labels are matched whole and case-insensitively, and a label's position is cast
			// straight to Framing. This array must therefore keep the same order as the enum.
			// Unmatched text yields Framing.None.
			string[] values = new[] { "No Framing", "Super Frame (SF)", "Extended Super Frame (ESF)", "Digital Multiplexer (DM)", "SLC-96", "Basic Frame", "CRC Multi-Frame", "Modified CRC Multi-Frame", "CAS Multi-Frame" };

			for (int i = 0; i < values.Length; i++)
				if (values[i].ToLower() == val.ToLower())
					return (Framing)i;

			return Framing.None;
		}

		private Encoding string_to_encoding(string val)
		{
			// Decided by the first letter: a gives AMI, b gives B8ZS, h gives HDB3, and any other
			// letter falls back to AMI. Empty text throws.
			switch (val.ToLower()[0])
			{
				case 'a':
					return Encoding.AMI;
				case 'b':
					return Encoding.B8ZS;
				case 'h':
					return Encoding.HDB3;
				default:
					return Encoding.AMI;
			}
		}

		private bool string_to_boolean(string val)
		{
			// True only when the text starts with 1, t or y in either case. So 'Yes', 'true' and
			// '1' are true, while '0', 'no' and 'off' are false.
			switch (val.ToLower()[0])
			{
				case '1':
				case 't':
				case 'y':
					return true;
				default:
					return false;
			}
		}

		private Waveform string_to_waveform(string val)
		{
			// A label's position in this array becomes the Waveform value, so its order must match
			// the enum. Unmatched text gives W0_133FT.
			string[] values = new[] { "0 ~ 133 ft", "133 ~ 266 ft", "266 ~ 399 ft", "399 ~ 533 ft", "533 ~ 655 ft", "0 ~ 655 ft", "0 dB LBO", "-7.5 dB LBO", "-15.0 dB LBO", "-22.5 dB LBO" };

			for (int i = 0; i < values.Length; i++)
				if (values[i].ToLower() == val.ToLower())
					return (Waveform)i;

			return Waveform.W0_133FT;
		}

		private FillPattern string_to_fill_pattern(string val)
		{
			string lower = val.ToLower();

			// Zero is tested first, so text holding both words counts as AllZeros. Any other text
			// containing 'one', including 'None', yields AllOnes. All remaining text yields None.
			if (lower.Contains("zero"))
				return FillPattern.AllZeros;
			else if (lower.Contains("one"))
				return FillPattern.AllOnes;
			else
				return FillPattern.None;
		}

		private Impedance string_to_impedance(string val)
		{
			// Matches whole labels, which contain the Ω sign, case-insensitively and casts the
			// position to Impedance. Unmatched text gives Internal75.
			string[] values = new[] { "75Ω Internal", "100Ω Internal", "110Ω Internal", "120Ω Internal", "9.4 Ω External" };

			for (int i = 0; i < values.Length; i++)
				if (values[i].ToLower() == val.ToLower())
					return (Impedance)i;

			return Impedance.Internal75;
		}

		/// <summary>
		/// Applies text settings keyed by name. Unknown keys are ignored, and fields without a key
		/// keep their previous values. Validation runs only after the loop, so the dictionary's
		/// enumeration order does not matter, even though several checks depend on mode and
		/// long-haul.
		/// </summary>
		public bool from_simple(Dictionary<string, string> values)
		{
			foreach (var kv in values)
			{
				switch (kv.Key)
				{
					case "t1e1.mode":
						mode = string_to_mode(kv.Value);
						break;
					case "t1e1.p13.frequency":
						p13Frequency = string_to_frequency(kv.Value);
						break;
					case "t1e1.p14.frequency":
						p14Frequency = string_to_frequency(kv.Value);
						break;
					case "t1e1.p15.framing":
						p15Framing = string_to_framing(kv.Value);
						break;
					case "t1e1.p15.encoding":
						p15Encoding = string_to_encoding(kv.Value);
						break;
					case "t1e1.p15.longhaul":
						p15LongHaul = string_to_boolean(kv.Value);
						break;
					case "t1e1.p15.waveform":
						p15WaveformShaper = string_to_waveform(kv.Value);
						break;
					case "t1e1.p15.transmitter_impedance":
						p15ImpedanceMatching = string_to_impedance(kv.Value);
						break;
					case "t1e1.p15.data":
						p15FillPattern = string_to_fill_pattern(kv.Value);
						// The text path cannot select all-ones. AllOnes, which
						// string_to_fill_pattern also returns for 'None', is turned into None, so
						// only AllZeros or None can result.
						if (p15FillPattern == FillPattern.AllOnes)
							p15FillPattern = FillPattern.None;
						break;
					case "t1e1.p15.hiz":
						p15HighImpedanceOutput = string_to_boolean(kv.Value);
						break;
					case "t1e1.p15.ssm":
						p15SynchronousActionsStatusMessage = string_to_boolean(kv.Value);
						break;
					case "t1e1.p16.framing":
						p16Framing = string_to_framing(kv.Value);
						break;
					case "t1e1.p16.encoding":
						p16Encoding = string_to_encoding(kv.Value);
						break;
					case "t1e1.p16.longhaul":
						p16LongHaul = string_to_boolean(kv.Value);
						break;
					case "t1e1.p16.waveform":
						p16WaveformShaper = string_to_waveform(kv.Value);
						break;
					case "t1e1.p16.transmitter_impedance":
						p16ImpedanceMatching = string_to_impedance(kv.Value);
						break;
					case "t1e1.p16.data":
						p16FillPattern = string_to_fill_pattern(kv.Value);
						if (p16FillPattern == FillPattern.AllOnes)
							p16FillPattern = FillPattern.None;
						break;
					case "t1e1.p16.hiz":
						p16HighImpedanceOutput = string_to_boolean(kv.Value);
						break;
					case "t1e1.p16.ssm":
						p16SynchronousActionsStatusMessage = string_to_boolean(kv.Value);
						break;
				}
			}

			return validate_and_fill_registers();
		}

		/// <summary>
		/// Reads the keys to_snmp writes. A numeric last key part is stripped and used as the port
		/// index: 'telecoms.framing.2' becomes key 'telecoms.framing' with index 2. A key without a
		/// numeric tail, such as 'telecoms.mode', keeps index 0. Unrecognized keys are ignored.
		/// </summary>
		public bool from_snmp(Snmp.SnmpSet settings)
		{
			foreach (var el in settings)
			{
				int index = 0;
				string full_key = el.Key;
				var key_parts = el.Key.Split('.');
				string tail_key = key_parts.Last();

				if (!int.TryParse(tail_key, out index))
					index = 0;
				else
					full_key = full_key.Substring(0, full_key.Length - tail_key.Length - 1);

				switch (full_key)
				{
					case "telecoms.mode":
						mode = (Mode)el.Value.Int32;
						break;
					case "telecoms.frequency":
						// Index 1 selects p13 (p15 in the cases below). Any other index, including
						// 0 from a key with no numeric suffix, selects p14 (p16 below).
						if (index == 1)
							p13Frequency = (Frequency)el.Value.Int32;
						else
							p14Frequency = (Frequency)el.Value.Int32;
						break;
					case "telecoms.framing":
						if (index == 1)
							p15Framing = (Framing)el.Value.Int32;
						else
							p16Framing = (Framing)el.Value.Int32;
						break;
					case "telecoms.encoding":
						if (index == 1)
							p15Encoding = (Encoding)el.Value.Int32;
						else
							p16Encoding = (Encoding)el.Value.Int32;
						break;
					case "telecoms.long_haul":
						if (index == 1)
							p15LongHaul = el.Value.Bool;
						else
							p16LongHaul = el.Value.Bool;
						break;
					case "telecoms.waveform_shaper":
						if (index == 1)
							p15WaveformShaper = (Waveform)el.Value.Int32;
						else
							p16WaveformShaper = (Waveform)el.Value.Int32;
						break;
					case "telecoms.transmitter_impedance_matching":
						if (index == 1)
							p15ImpedanceMatching = (Impedance)el.Value.Int32;
						else
							p16ImpedanceMatching = (Impedance)el.Value.Int32;
						break;
					// Unlike from_simple, this path accepts AllOnes.
					case "telecoms.fill_pattern":
						if (index == 1)
							p15FillPattern = (FillPattern)el.Value.Int32;
						else
							p16FillPattern = (FillPattern)el.Value.Int32;
						break;
					case "telecoms.high_impedance_output":
						if (index == 1)
							p15HighImpedanceOutput = el.Value.Bool;
						else
							p16HighImpedanceOutput = el.Value.Bool;
						break;
					case "telecoms.synchronous_actions_status_messaging":
						if (index == 1)
							p15SynchronousActionsStatusMessage = el.Value.Bool;
						else
							p16SynchronousActionsStatusMessage = el.Value.Bool;
						break;
				}
			}

			return validate_and_fill_registers();
		}

		/// <summary>
		/// Each validate overload rewrites its argument in place to a value the current mode
		/// supports, and returns false when it had to. For frequency, 1.544 is rejected in E1 and
		/// 2.048 outside E1. Both fall back to F10, which no mode rejects.
		/// </summary>
		private bool validate(ref Frequency input)
		{
			bool valid = true;

			switch (input)
			{
				case Frequency.F1_544:
					if (mode == Mode.E1)
					{
						input = Frequency.F10;
						valid = false;
					}
					break;
				case Frequency.F2_048:
					if (mode != Mode.E1)
					{
						input = Frequency.F10;
						valid = false;
					}
					break;
			}

			return valid;
		}

		/// <summary>
		/// SF and ESF are allowed in T1 and J1, DM and SLC-96 only in T1, and the four remaining
		/// framings only in E1. A mismatch becomes None, which every mode accepts.
		/// </summary>
		private bool validate(ref Framing input)
		{
			bool valid = true;

			switch (input)
			{
				case Framing.None:
					break;
				case Framing.SuperFrame:
				case Framing.ExtendedSuperFrame:
					if (mode == Mode.E1)
					{
						input = Framing.None;
						valid = false;
					}
					break;
				case Framing.DigitalMultiplexer:
				case Framing.SLC_96:
					if (mode != Mode.T1)
					{
						input = Framing.None;
						valid = false;
					}
					break;
				case Framing.BasicFrame:
				case Framing.CRCMultiFrame:
				case Framing.ModifiedCRCMultiframe:
				case Framing.CASMultiframe:
					if (mode != Mode.E1)
					{
						input = Framing.None;
						valid = false;
					}
					break;
			}

			return valid;
		}

		/// <summary>
		/// AMI is accepted in every mode. B8ZS is rejected in E1 and HDB3 outside it, and both fall
		/// back to AMI.
		/// </summary>
		private bool validate(ref Encoding input)
		{
			bool valid = true;

			switch (input)
			{
				case Encoding.AMI:
					break;
				case Encoding.B8ZS:
					if (mode == Mode.E1)
					{
						input = Encoding.AMI;
						valid = false;
					}
					break;
				case Encoding.HDB3:
					if (mode != Mode.E1)
					{
						input = Encoding.AMI;
						valid = false;
					}
					break;
			}

			return valid;
		}

		/// <summary>
		/// J1 accepts only W0_655FT. In T1 and E1, cable-length ranges are kept only without
		/// long-haul and dB build-outs only with it. A cable-length range under long-haul becomes
		/// W0DB. W0_655FT outside J1 becomes W0DB or W0_133FT, depending on long-haul.
		/// </summary>
		private bool validate(ref Waveform input, bool longHaul)
		{
			bool valid = true;

			switch (input)
			{
				case Waveform.W0_133FT:
				case Waveform.W133_266FT:
				case Waveform.W266_399FT:
				case Waveform.W399_533FT:
				case Waveform.W533_655FT:
					if (mode == Mode.J1)
					{
						input = Waveform.W0_655FT;
						valid = false;
					}
					else if (longHaul)
					{
						input = Waveform.W0DB;
						valid = false;
					}
					break;
				case Waveform.W0_655FT:
					if (mode != Mode.J1)
					{
						input = longHaul ? Waveform.W0DB : Waveform.W0_133FT;
						valid = false;
					}
					break;
				case Waveform.W0DB:
				case Waveform.W7_5DB:
				case Waveform.W15_0DB:
				case Waveform.W22_5DB:
					if (mode == Mode.J1)
					{
						input = Waveform.W0_655FT;
						valid = false;
					}
					else if (!longHaul)
					{
						// Moves a build-out down five enum slots to a cable-length range. W0DB (6)
						// becomes 1, W133_266FT, and W22_5DB (9) becomes 4, W533_655FT. This
						// depends on the dB entries sitting exactly five places after
						// W133_266FT..W533_655FT in Waveform.
						input = input - 5;
						valid = false;
					}
					break;
			}

			return valid;
		}

		/// <summary>
		/// The external 9.4 Ω setting is allowed only in E1. In other modes it falls back to
		/// Internal75.
		/// </summary>
		private bool validate(ref Impedance input)
		{
			bool valid = true;

			if (input == Impedance.External9_4 && mode != Mode.E1)
			{
				input = Impedance.Internal75;
				valid = false;
			}

			return valid;
		}

		/// <summary>
		/// Writes all 19 settings: enums as their integer values and flags as booleans. The suffix
		/// .1 marks p13/p15 and .2 marks p14/p16, matching the keys from_snmp reads back.
		/// </summary>
		public Snmp.SnmpSet to_snmp()
		{
			Snmp.SnmpSet settings = new Snmp.SnmpSet();

			settings.Set("telecoms.mode", (int)this.mode);
			settings.Set("telecoms.frequency.1", (int)this.p13Frequency);
			settings.Set("telecoms.frequency.2", (int)this.p14Frequency);
			settings.Set("telecoms.framing.1", (int)this.p15Framing);
			settings.Set("telecoms.framing.2", (int)this.p16Framing);
			settings.Set("telecoms.encoding.1", (int)this.p15Encoding);
			settings.Set("telecoms.encoding.2", (int)this.p16Encoding);
			settings.Set("telecoms.long_haul.1", this.p15LongHaul);
			settings.Set("telecoms.long_haul.2", this.p16LongHaul);
			settings.Set("telecoms.waveform_shaper.1", (int)this.p15WaveformShaper);
			settings.Set("telecoms.waveform_shaper.2", (int)this.p16WaveformShaper);
			settings.Set("telecoms.transmitter_impedance_matching.1", (int)this.p15ImpedanceMatching);
			settings.Set("telecoms.transmitter_impedance_matching.2", (int)this.p16ImpedanceMatching);
			settings.Set("telecoms.fill_pattern.1", (int)this.p15FillPattern);
			settings.Set("telecoms.fill_pattern.2", (int)this.p16FillPattern);
			settings.Set("telecoms.high_impedance_output.1", this.p15HighImpedanceOutput);
			settings.Set("telecoms.high_impedance_output.2", this.p16HighImpedanceOutput);
			settings.Set("telecoms.synchronous_actions_status_messaging.1", this.p15SynchronousActionsStatusMessage);
			settings.Set("telecoms.synchronous_actions_status_messaging.2", this.p16SynchronousActionsStatusMessage);

			return settings;
		}

		/// <summary>
		/// Copies up to the first 17 bytes of newRegisters over the image; null leaves the image as
		/// it is, and a shorter array updates only its leading bytes. Every field is then rebuilt
		/// from the image and returned as an SNMP set. Mode is decoded first because frequency,
		/// encoding, framing, waveform and impedance all read differently per mode.
		/// </summary>
		public Snmp.SnmpSet from_registers(byte[] newRegisters)
		{
			uint[] r = new uint[17];
			uint masked;

			if (newRegisters != null)
			{
				for (int i = 0; i < newRegisters.Length; i++)
					if (i < 17)
						registers[i] = newRegisters[i];
			}

			for (int i = 0; i < registers.Length; i++)
				r[i] = registers[i];

#region common config all parameters
			// Mode is read from the 020 byte only. A masked value of 0x08 matches no case and
			// leaves mode unchanged.
			masked = r[CONFIG_020] & CONFIG_X20_MODE_MASK;
			switch (masked)
			{
				case CONFIG_X20_MODE_T1:
					mode = Mode.T1;
					break;
				case CONFIG_X20_MODE_J1:
					mode = Mode.J1;
					break;
				case CONFIG_X20_MODE_E1:
					mode = Mode.E1;
					break;
			}

			// Each flag is one bit. SSM and long-haul come from the control byte, and
			// high-impedance output comes from the 123/023 bytes.
			p15SynchronousActionsStatusMessage = 0 != (r[CONFIG_CONTROL] & CONFIG_CONTROL_SSM_OFF_P15);
			p15LongHaul = 0 != (r[CONFIG_CONTROL] & CONFIG_CONTROL_LONGHAUL_P15);
			p15HighImpedanceOutput = 0 != (r[CONFIG_123] & CONFIG_X23_TX_HIZ_HIGH_IMPEDANCE);
			p16SynchronousActionsStatusMessage = 0 != (r[CONFIG_CONTROL] & CONFIG_CONTROL_SSM_OFF_P16);
			p16LongHaul = 0 != (r[CONFIG_CONTROL] & CONFIG_CONTROL_LONGHAUL_P16);
			p16HighImpedanceOutput = 0 != (r[CONFIG_023] & CONFIG_X23_TX_HIZ_HIGH_IMPEDANCE);

			// The low-frequency bit does not say which rate is meant; mode does. A set bit means
			// 2.048 in E1 and 1.544 otherwise, and a clear bit means F10.
			if (0 != (r[CONFIG_CONTROL] & CONFIG_CONTROL_LOW_FREQ_P13))
				p13Frequency = mode == Mode.E1 ? Frequency.F2_048 : Frequency.F1_544;
			else
				p13Frequency = Frequency.F10;

			if (0 != (r[CONFIG_CONTROL] & CONFIG_CONTROL_LOW_FREQ_P14))
				p14Frequency = mode == Mode.E1 ? Frequency.F2_048 : Frequency.F1_544;
			else
				p14Frequency = Frequency.F10;

			// Bit 0 set means AMI. Clear means the mode's substitution code: B8ZS in T1/J1 and
			// HDB3 in E1.
			if ((r[CONFIG_122] & CONFIG_X22_ENCODING_MASK) == CONFIG_X22_ENCODING_AMI)
			{
				p15Encoding = Encoding.AMI;
			}
			else
			{
				p15Encoding = mode != Mode.E1 ? Encoding.B8ZS : Encoding.HDB3;
			}

			if ((r[CONFIG_022] & CONFIG_X22_ENCODING_MASK) == CONFIG_X22_ENCODING_AMI)
			{
				p16Encoding = Encoding.AMI;
			}
			else
			{
				p16Encoding = mode != Mode.E1 ? Encoding.B8ZS : Encoding.HDB3;
			}

			// A NONE code in the 162 byte marks p15 as unframed in every mode. Otherwise T1/J1
			// framing comes from bits 1-2 of the 120 byte, where DM and SLC-96 read as None under
			// J1. E1 framing comes from the 162 byte, and unknown codes are treated as BasicFrame.
			if ((r[CONFIG_162] & CONFIG_X62_FRAMING_MASK) == CONFIG_X62_FRAMING_NONE)
			{
				p15Framing = Framing.None;
			}
			else switch (mode)
				{
					case Mode.T1:
					case Mode.J1:
						masked = r[CONFIG_120] & CONFIG_X20_T1J1_FRAMING_MASK;
						switch (masked)
						{
							case CONFIG_X20_T1J1_FRAMING_SUPER:
								p15Framing = Framing.SuperFrame;
								break;
							case CONFIG_X20_T1J1_FRAMING_EXT_SUPER:
								p15Framing = Framing.ExtendedSuperFrame;
								break;
							case CONFIG_X20_T1J1_FRAMING_DIG_MULTI:
								p15Framing = mode == Mode.T1 ? Framing.DigitalMultiplexer : Framing.None;
								break;
							case CONFIG_X20_T1J1_FRAMING_SLC96:
								p15Framing = mode == Mode.T1 ? Framing.SLC_96 : Framing.None;
								break;
							default:
								p15Framing = Framing.None;
								break;
						}
						break;
					case Mode.E1:
						masked = r[CONFIG_162] & CONFIG_X62_FRAMING_MASK;
						switch (masked)
						{
							case CONFIG_X62_FRAMING_CRC_MULTI:
								p15Framing = Framing.CRCMultiFrame;
								break;
							case CONFIG_X62_FRAMING_MOD_CRC_MULTI:
								p15Framing = Framing.ModifiedCRCMultiframe;
								break;
							case CONFIG_X62_FRAMING_CAS_MULTI:
								p15Framing = Framing.CASMultiframe;
								break;
							default:
							case CONFIG_X62_FRAMING_BASIC:
								p15Framing = Framing.BasicFrame;
								break;
						}
						break;
				}

			// Same decoding for p16, using the 062 and 020 bytes.
			if ((r[CONFIG_062] & CONFIG_X62_FRAMING_MASK) == CONFIG_X62_FRAMING_NONE)
			{
				p16Framing = Framing.None;
			}
			else switch (mode)
				{
					case Mode.T1:
					case Mode.J1:
						masked = r[CONFIG_020] & CONFIG_X20_T1J1_FRAMING_MASK;
						switch (masked)
						{
							case CONFIG_X20_T1J1_FRAMING_SUPER:
								p16Framing = Framing.SuperFrame;
								break;
							case CONFIG_X20_T1J1_FRAMING_EXT_SUPER:
								p16Framing = Framing.ExtendedSuperFrame;
								break;
							case CONFIG_X20_T1J1_FRAMING_DIG_MULTI:
								p16Framing = mode == Mode.T1 ? Framing.DigitalMultiplexer : Framing.None;
								break;
							case CONFIG_X20_T1J1_FRAMING_SLC96:
								p16Framing = mode == Mode.T1 ? Framing.SLC_96 : Framing.None;
								break;
							default:
								p16Framing = Framing.None;
								break;
						}
						break;
					case Mode.E1:
						masked = r[CONFIG_062] & CONFIG_X62_FRAMING_MASK;
						switch (masked)
						{
							case CONFIG_X62_FRAMING_CRC_MULTI:
								p16Framing = Framing.CRCMultiFrame;
								break;
							case CONFIG_X62_FRAMING_MOD_CRC_MULTI:
								p16Framing = Framing.ModifiedCRCMultiframe;
								break;
							case CONFIG_X62_FRAMING_CAS_MULTI:
								p16Framing = Framing.CASMultiframe;
								break;
							default:
							case CONFIG_X62_FRAMING_BASIC:
								p16Framing = Framing.BasicFrame;
								break;
						}
						break;
				}

			// J1 has a single waveform value. In E1 the nibble holds the resistor code instead, so
			// neither waveform field is touched and both keep their previous values.
			if (mode == Mode.J1)
			{
				p15WaveformShaper = Waveform.W0_655FT;
				p16WaveformShaper = Waveform.W0_655FT;
			}
			else if (mode != Mode.E1)
			{
				// Code 0x02 is shared: it reads as W0DB when long-haul is set and as W0_133FT when
				// it is not, so the long-haul bit decoded above chooses the table. Unknown codes
				// fall to those same defaults.
				if (p15LongHaul)
				{
					masked = r[CONFIG_123] & CONFIG_X23_W_SHAPER_MASK;
					switch (masked)
					{
						default:
						case CONFIG_X23_W_SHAPER_0DB_LBO:
							p15WaveformShaper = Waveform.W0DB;
							break;
						case CONFIG_X23_W_SHAPER_75DB_LBO:
							p15WaveformShaper = Waveform.W7_5DB;
							break;
						case CONFIG_X23_W_SHAPER_150DB_LBO:
							p15WaveformShaper = Waveform.W15_0DB;
							break;
						case CONFIG_X23_W_SHAPER_225DB_LBO:
							p15WaveformShaper = Waveform.W22_5DB;
							break;
					}
				}
				else
				{
					masked = r[CONFIG_123] & CONFIG_X23_W_SHAPER_MASK;
					switch (masked)
					{
						default:
						case CONFIG_X23_W_SHAPER_0_133:
							p15WaveformShaper = Waveform.W0_133FT;
							break;
						case CONFIG_X23_W_SHAPER_133_266:
							p15WaveformShaper = Waveform.W133_266FT;
							break;
						case CONFIG_X23_W_SHAPER_266_399:
							p15WaveformShaper = Waveform.W266_399FT;
							break;
						case CONFIG_X23_W_SHAPER_399_533:
							p15WaveformShaper = Waveform.W399_533FT;
							break;
						case CONFIG_X23_W_SHAPER_533_655:
							p15WaveformShaper = Waveform.W533_655FT;
							break;
					}
				}

				if (p16LongHaul)
				{
					masked = r[CONFIG_023] & CONFIG_X23_W_SHAPER_MASK;
					switch (masked)
					{
						default:
						case CONFIG_X23_W_SHAPER_0DB_LBO:
							p16WaveformShaper = Waveform.W0DB;
							break;
						case CONFIG_X23_W_SHAPER_75DB_LBO:
							p16WaveformShaper = Waveform.W7_5DB;
							break;
						case CONFIG_X23_W_SHAPER_150DB_LBO:
							p16WaveformShaper = Waveform.W15_0DB;
							break;
						case CONFIG_X23_W_SHAPER_225DB_LBO:
							p16WaveformShaper = Waveform.W22_5DB;
							break;
					}
				}
				else
				{
					masked = r[CONFIG_023] & CONFIG_X23_W_SHAPER_MASK;
					switch (masked)
					{
						default:
						case CONFIG_X23_W_SHAPER_0_133:
							p16WaveformShaper = Waveform.W0_133FT;
							break;
						case CONFIG_X23_W_SHAPER_133_266:
							p16WaveformShaper = Waveform.W133_266FT;
							break;
						case CONFIG_X23_W_SHAPER_266_399:
							p16WaveformShaper = Waveform.W266_399FT;
							break;
						case CONFIG_X23_W_SHAPER_399_533:
							p16WaveformShaper = Waveform.W399_533FT;
							break;
						case CONFIG_X23_W_SHAPER_533_655:
							p16WaveformShaper = Waveform.W533_655FT;
							break;
					}
				}
			}

			// The 9.4 Ω external code is kept only in E1; in other modes it reads as Internal75.
			// Unrecognized codes also read as Internal75.
			masked = r[CONFIG_132] & CONFIG_X32_IMPEDANCE_MASK;
			switch (masked)
			{
				case CONFIG_X32_IMPEDANCE_100_INT:
					p15ImpedanceMatching = Impedance.Internal100;
					break;
				case CONFIG_X32_IMPEDANCE_110_INT:
					p15ImpedanceMatching = Impedance.Internal110;
					break;
				case CONFIG_X32_IMPEDANCE_120_INT:
					p15ImpedanceMatching = Impedance.Internal120;
					break;
				case CONFIG_X32_IMPEDANCE_9_4_EXT:
					p15ImpedanceMatching = mode == Mode.E1 ? Impedance.External9_4 : Impedance.Internal75;
					break;
				default:
				case CONFIG_X32_IMPEDANCE_75_INT:
					p15ImpedanceMatching = Impedance.Internal75;
					break;
			}
			masked = r[CONFIG_032] & CONFIG_X32_IMPEDANCE_MASK;
			switch (masked)
			{
				case CONFIG_X32_IMPEDANCE_100_INT:
					p16ImpedanceMatching = Impedance.Internal100;
					break;
				case CONFIG_X32_IMPEDANCE_110_INT:
					p16ImpedanceMatching = Impedance.Internal110;
					break;
				case CONFIG_X32_IMPEDANCE_120_INT:
					p16ImpedanceMatching = Impedance.Internal120;
					break;
				case CONFIG_X32_IMPEDANCE_9_4_EXT:
					p16ImpedanceMatching = mode == Mode.E1 ? Impedance.External9_4 : Impedance.Internal75;
					break;
				default:
				case CONFIG_X32_IMPEDANCE_75_INT:
					p16ImpedanceMatching = Impedance.Internal75;
					break;
			}

			// 0x01 reads as AllOnes, 0x02 as AllZeros, and 0 or 0x03 as None.
			masked = r[CONFIG_16C] & CONFIG_X6C_FILL_MASK;
			switch (masked)
			{
				case CONFIG_X6C_FILL_ALL_ONES:
					p15FillPattern = FillPattern.AllOnes;
					break;
				case CONFIG_X6C_FILL_ALL_ZEROS:
					p15FillPattern = FillPattern.AllZeros;
					break;
				default:
					p15FillPattern = FillPattern.None;
					break;
			}
			masked = r[CONFIG_06C] & CONFIG_X6C_FILL_MASK;
			switch (masked)
			{
				case CONFIG_X6C_FILL_ALL_ONES:
					p16FillPattern = FillPattern.AllOnes;
					break;
				case CONFIG_X6C_FILL_ALL_ZEROS:
					p16FillPattern = FillPattern.AllZeros;
					break;
				default:
					p16FillPattern = FillPattern.None;
					break;
			}
#endregion

			// Returns the decoded fields, not the bytes.
			return to_snmp();
		}

		/// <summary>
		/// Validation runs first, so only mode-consistent values are encoded. The uint copy lets
		/// the uint mask complements apply without casts. Each field's bits are cleared and
		/// rewritten; register bits outside every mask keep their previous values.
		/// </summary>
		private bool validate_and_fill_registers()
		{
			uint[] r = new uint[17];
			bool valid;

			for (int i = 0; i < registers.Length; i++)
				r[i] = registers[i];

			valid = true;

#region verify the settings, adjust them as needed
			// Every check runs even after one fails, so all fields are coerced before encoding;
			// valid only records whether any field changed.
			if (!validate(ref p13Frequency))
				valid = false;

			if (!validate(ref p14Frequency))
				valid = false;

			if (!validate(ref p15Framing))
				valid = false;

			if (!validate(ref p16Framing))
				valid = false;

			if (!validate(ref p15Encoding))
				valid = false;

			if (!validate(ref p16Encoding))
				valid = false;

			if (!validate(ref p15WaveformShaper, p15LongHaul))
				valid = false;

			if (!validate(ref p16WaveformShaper, p16LongHaul))
				valid = false;

			if (!validate(ref p15ImpedanceMatching))
				valid = false;
			if (!validate(ref p16ImpedanceMatching))
				valid = false;
#endregion

#region common config all parameters
			// Mode is written to both 020 and 120. FREQ_2048 in the control byte is cleared here
			// and set again only for E1.
			r[CONFIG_120] &= ~CONFIG_X20_MODE_MASK;
			r[CONFIG_020] &= ~CONFIG_X20_MODE_MASK;
			r[CONFIG_CONTROL] &= ~CONFIG_CONTROL_FREQ_2048;
			switch (mode)
			{
				case Mode.T1:
					r[CONFIG_120] |= CONFIG_X20_MODE_T1;
					r[CONFIG_020] |= CONFIG_X20_MODE_T1;
					break;
				case Mode.J1:
					r[CONFIG_120] |= CONFIG_X20_MODE_J1;
					r[CONFIG_020] |= CONFIG_X20_MODE_J1;
					break;
				case Mode.E1:
					r[CONFIG_120] |= CONFIG_X20_MODE_E1;
					r[CONFIG_020] |= CONFIG_X20_MODE_E1;
					r[CONFIG_CONTROL] |= CONFIG_CONTROL_FREQ_2048;
					break;
			}

			// 1.544 and 2.048 set the same low-frequency bit; from_registers tells them apart by
			// mode.
			switch (p13Frequency)
			{
				case Frequency.F1_544:
				case Frequency.F2_048:
					r[CONFIG_CONTROL] |= CONFIG_CONTROL_LOW_FREQ_P13;
					break;
				case Frequency.F10:
					r[CONFIG_CONTROL] &= ~CONFIG_CONTROL_LOW_FREQ_P13;
					break;
			}

			switch (p14Frequency)
			{
				case Frequency.F1_544:
				case Frequency.F2_048:
					r[CONFIG_CONTROL] |= CONFIG_CONTROL_LOW_FREQ_P14;
					break;
				case Frequency.F10:
					r[CONFIG_CONTROL] &= ~CONFIG_CONTROL_LOW_FREQ_P14;
					break;
			}

			// Clearing first matters because B8ZS/HDB3 is 0x00: OR-ing zero would otherwise leave
			// an earlier AMI bit in place.
			r[CONFIG_122] &= ~CONFIG_X22_ENCODING_MASK;
			r[CONFIG_022] &= ~CONFIG_X22_ENCODING_MASK;
			switch (p15Encoding)
			{
				case Encoding.AMI:
					r[CONFIG_122] |= CONFIG_X22_ENCODING_AMI;
					break;
				case Encoding.B8ZS:
				case Encoding.HDB3:
					r[CONFIG_122] |= CONFIG_X22_ENCODING_B8ZS_HDB3;
					break;
			}
			switch (p16Encoding)
			{
				case Encoding.AMI:
					r[CONFIG_022] |= CONFIG_X22_ENCODING_AMI;
					break;
				case Encoding.B8ZS:
				case Encoding.HDB3:
					r[CONFIG_022] |= CONFIG_X22_ENCODING_B8ZS_HDB3;
					break;
			}

			// Both framing fields are cleared in both byte pairs first. None sets the 0x01 marker
			// in 162/062. T1/J1 framings go to 120/020 and leave the 162/062 nibble at zero, which
			// from_registers reads as framed. SuperFrame and BasicFrame are 0x00, so they depend
			// on this clearing.
			r[CONFIG_162] &= ~CONFIG_X62_FRAMING_MASK;
			r[CONFIG_062] &= ~CONFIG_X62_FRAMING_MASK;
			r[CONFIG_120] &= ~CONFIG_X20_T1J1_FRAMING_MASK;
			r[CONFIG_020] &= ~CONFIG_X20_T1J1_FRAMING_MASK;
			switch (p15Framing)
			{
				case Framing.None:
					r[CONFIG_162] |= CONFIG_X62_FRAMING_NONE;
					break;
				case Framing.SuperFrame:
					r[CONFIG_120] |= CONFIG_X20_T1J1_FRAMING_SUPER;
					break;
				case Framing.ExtendedSuperFrame:
					r[CONFIG_120] |= CONFIG_X20_T1J1_FRAMING_EXT_SUPER;
					break;
				case Framing.DigitalMultiplexer:
					r[CONFIG_120] |= CONFIG_X20_T1J1_FRAMING_DIG_MULTI;
					break;
				case Framing.SLC_96:
					r[CONFIG_120] |= CONFIG_X20_T1J1_FRAMING_SLC96;
					break;
				case Framing.BasicFrame:
					r[CONFIG_162] |= CONFIG_X62_FRAMING_BASIC;
					break;
				case Framing.CRCMultiFrame:
					r[CONFIG_162] |= CONFIG_X62_FRAMING_CRC_MULTI;
					break;
				case Framing.ModifiedCRCMultiframe:
					r[CONFIG_162] |= CONFIG_X62_FRAMING_MOD_CRC_MULTI;
					break;
				case Framing.CASMultiframe:
					r[CONFIG_162] |= CONFIG_X62_FRAMING_CAS_MULTI;
					break;
			}
			switch (p16Framing)
			{
				case Framing.None:
					r[CONFIG_062] |= CONFIG_X62_FRAMING_NONE;
					break;
				case Framing.SuperFrame:
					r[CONFIG_020] |= CONFIG_X20_T1J1_FRAMING_SUPER;
					break;
				case Framing.ExtendedSuperFrame:
					r[CONFIG_020] |= CONFIG_X20_T1J1_FRAMING_EXT_SUPER;
					break;
				case Framing.DigitalMultiplexer:
					r[CONFIG_020] |= CONFIG_X20_T1J1_FRAMING_DIG_MULTI;
					break;
				case Framing.SLC_96:
					r[CONFIG_020] |= CONFIG_X20_T1J1_FRAMING_SLC96;
					break;
				case Framing.BasicFrame:
					r[CONFIG_062] |= CONFIG_X62_FRAMING_BASIC;
					break;
				case Framing.CRCMultiFrame:
					r[CONFIG_062] |= CONFIG_X62_FRAMING_CRC_MULTI;
					break;
				case Framing.ModifiedCRCMultiframe:
					r[CONFIG_062] |= CONFIG_X62_FRAMING_MOD_CRC_MULTI;
					break;
				case Framing.CASMultiframe:
					r[CONFIG_062] |= CONFIG_X62_FRAMING_CAS_MULTI;
					break;
			}

			// The nibble is cleared in every mode but gets a waveform code only outside E1. In E1
			// the impedance step below fills it with the resistor code.
			r[CONFIG_123] &= ~CONFIG_X23_W_SHAPER_MASK;
			r[CONFIG_023] &= ~CONFIG_X23_W_SHAPER_MASK;
			if (mode != Mode.E1)
			{
				switch (p15WaveformShaper)
				{
					case Waveform.W0_133FT:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_0_133;
						break;
					case Waveform.W133_266FT:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_133_266;
						break;
					case Waveform.W266_399FT:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_266_399;
						break;
					case Waveform.W399_533FT:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_399_533;
						break;
					case Waveform.W533_655FT:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_533_655;
						break;
					case Waveform.W0_655FT:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_0_655;
						break;
					case Waveform.W0DB:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_0DB_LBO;
						break;
					case Waveform.W7_5DB:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_75DB_LBO;
						break;
					case Waveform.W15_0DB:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_150DB_LBO;
						break;
					case Waveform.W22_5DB:
						r[CONFIG_123] |= CONFIG_X23_W_SHAPER_225DB_LBO;
						break;
				}

				switch (p16WaveformShaper)
				{
					case Waveform.W0_133FT:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_0_133;
						break;
					case Waveform.W133_266FT:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_133_266;
						break;
					case Waveform.W266_399FT:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_266_399;
						break;
					case Waveform.W399_533FT:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_399_533;
						break;
					case Waveform.W533_655FT:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_533_655;
						break;
					case Waveform.W0_655FT:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_0_655;
						break;
					case Waveform.W0DB:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_0DB_LBO;
						break;
					case Waveform.W7_5DB:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_75DB_LBO;
						break;
					case Waveform.W15_0DB:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_150DB_LBO;
						break;
					case Waveform.W22_5DB:
						r[CONFIG_023] |= CONFIG_X23_W_SHAPER_225DB_LBO;
						break;
				}
			}

			r[CONFIG_132] &= ~CONFIG_X32_IMPEDANCE_MASK;
			r[CONFIG_032] &= ~CONFIG_X32_IMPEDANCE_MASK;
			// resistor holds the E1 nibble code: 0x00 for 75, 100 and 110 Ω, and 0x01 for 120 Ω or
			// the external setting. It is written only in E1.
			uint resistor = CONFIG_X23_W_SHAPER_75_OHM;
			switch (p15ImpedanceMatching)
			{
				case Impedance.Internal75:
					r[CONFIG_132] |= CONFIG_X32_IMPEDANCE_75_INT;
					break;
				case Impedance.Internal100:
					r[CONFIG_132] |= CONFIG_X32_IMPEDANCE_100_INT;
					break;
				case Impedance.Internal110:
					r[CONFIG_132] |= CONFIG_X32_IMPEDANCE_110_INT;
					break;
				case Impedance.Internal120:
					r[CONFIG_132] |= CONFIG_X32_IMPEDANCE_120_INT;
					resistor = CONFIG_X23_W_SHAPER_120_OHM;
					break;
				case Impedance.External9_4:
					r[CONFIG_132] |= CONFIG_X32_IMPEDANCE_9_4_EXT;
					resistor = CONFIG_X23_W_SHAPER_EXTERNAL;
					break;
			}
			if (mode == Mode.E1)
				r[CONFIG_123] |= resistor;
			// Reset before p16 so p16 does not inherit p15's resistor choice.
			resistor = CONFIG_X23_W_SHAPER_75_OHM;
			switch (p16ImpedanceMatching)
			{
				case Impedance.Internal75:
					r[CONFIG_032] |= CONFIG_X32_IMPEDANCE_75_INT;
					break;
				case Impedance.Internal100:
					r[CONFIG_032] |= CONFIG_X32_IMPEDANCE_100_INT;
					break;
				case Impedance.Internal110:
					r[CONFIG_032] |= CONFIG_X32_IMPEDANCE_110_INT;
					break;
				case Impedance.Internal120:
					r[CONFIG_032] |= CONFIG_X32_IMPEDANCE_120_INT;
					resistor = CONFIG_X23_W_SHAPER_120_OHM;
					break;
				case Impedance.External9_4:
					r[CONFIG_032] |= CONFIG_X32_IMPEDANCE_9_4_EXT;
					resistor = CONFIG_X23_W_SHAPER_EXTERNAL;
					break;
			}
			if (mode == Mode.E1)
				r[CONFIG_023] |= resistor;

			// None leaves the fill field at zero.
			r[CONFIG_16C] &= ~CONFIG_X6C_FILL_MASK;
			r[CONFIG_06C] &= ~CONFIG_X6C_FILL_MASK;
			switch (p15FillPattern)
			{
				case FillPattern.AllZeros:
					r[CONFIG_16C] |= CONFIG_X6C_FILL_ALL_ZEROS;
					break;
				case FillPattern.AllOnes:
					r[CONFIG_16C] |= CONFIG_X6C_FILL_ALL_ONES;
					break;
			}
			switch (p16FillPattern)
			{
				case FillPattern.AllZeros:
					r[CONFIG_06C] |= CONFIG_X6C_FILL_ALL_ZEROS;
					break;
				case FillPattern.AllOnes:
					r[CONFIG_06C] |= CONFIG_X6C_FILL_ALL_ONES;
					break;
			}

			// These flags set or clear single bits that none of the masks above cover, so their
			// order relative to those steps does not matter.
			if (p15HighImpedanceOutput)
				r[CONFIG_123] |= CONFIG_X23_TX_HIZ_HIGH_IMPEDANCE;
			else
				r[CONFIG_123] &= ~CONFIG_X23_TX_HIZ_HIGH_IMPEDANCE;

			if (p15LongHaul)
				r[CONFIG_CONTROL] |= CONFIG_CONTROL_LONGHAUL_P15;
			else
				r[CONFIG_CONTROL] &= ~CONFIG_CONTROL_LONGHAUL_P15;

			if (p15SynchronousActionsStatusMessage)
				r[CONFIG_CONTROL] |= CONFIG_CONTROL_SSM_OFF_P15;
			else
				r[CONFIG_CONTROL] &= ~CONFIG_CONTROL_SSM_OFF_P15;

			if (p16HighImpedanceOutput)
				r[CONFIG_023] |= CONFIG_X23_TX_HIZ_HIGH_IMPEDANCE;
			else
				r[CONFIG_023] &= ~CONFIG_X23_TX_HIZ_HIGH_IMPEDANCE;

			if (p16LongHaul)
				r[CONFIG_CONTROL] |= CONFIG_CONTROL_LONGHAUL_P16;
			else
				r[CONFIG_CONTROL] &= ~CONFIG_CONTROL_LONGHAUL_P16;
			if (p16SynchronousActionsStatusMessage)
				r[CONFIG_CONTROL] |= CONFIG_CONTROL_SSM_OFF_P16;
			else
				r[CONFIG_CONTROL] &= ~CONFIG_CONTROL_SSM_OFF_P16;
#endregion

			// Every value in r fits in eight bits, so the byte cast loses nothing.
			for (int i = 0; i < registers.Length; i++)
				registers[i] = (byte)r[i];

			return valid;
		}

		/// <summary>
		/// Returns the internal array itself, so changes made through it alter the image that the
		/// next from_registers or validate_and_fill_registers call starts from.
		/// </summary>
		public byte[] Registers
		{
			get
			{
				return registers;
			}
		}

		/// <summary>
		/// Enum values are sent and received as plain integers over SNMP, so renumbering any of
		/// these enums changes that interface.
		/// </summary>
		private enum Mode
		{
			T1 = 0,
			J1,
			E1
		};

		private enum Frequency
		{
			F1_544 = 0,
			F2_048,
			F10
		};

		/// <summary>
		/// Order must match the label array in string_to_framing.
		/// </summary>
		private enum Framing
		{
			None = 0,
			SuperFrame,
			ExtendedSuperFrame,
			DigitalMultiplexer,
			SLC_96,
			BasicFrame,
			CRCMultiFrame,
			ModifiedCRCMultiframe,
			CASMultiframe,
		};

		private enum Encoding
		{
			AMI = 0,
			B8ZS,
			HDB3
		};

		/// <summary>
		/// Order must match string_to_waveform's labels. Waveform validation also depends on each
		/// dB entry sitting five places after a cable-length entry.
		/// </summary>
		private enum Waveform
		{
			W0_133FT = 0,
			W133_266FT,
			W266_399FT,
			W399_533FT,
			W533_655FT,
			W0_655FT,
			W0DB,
			W7_5DB,
			W15_0DB,
			W22_5DB
		};

		/// <summary>
		/// Order must match string_to_impedance's labels.
		/// </summary>
		private enum Impedance
		{
			Internal75 = 0,
			Internal100,
			Internal110,
			Internal120,
			External9_4
		};

		private enum FillPattern
		{
			None = 0,
			AllZeros,
			AllOnes
		};

		/// <summary>
		/// Register image, indexed by the CONFIG_ index constants 0x00 to 0x10. Its mode bits start
		/// at zero, which from_registers decodes as E1.
		/// </summary>
		private byte[] registers = new byte[17];
	}
}
