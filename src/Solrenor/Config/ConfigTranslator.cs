/***********************************************************************
*
* FILENAME: ConfigTranslator.cs
*
* DESCRIPTION: Translate SnmpSets to text for export.
*
***********************************************************************/

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Snmp;
using Parsing;
using Comms;

namespace Solrenor.Config
{
	/// <summary>
	/// Turns device settings held in SnmpSets into readable text, using a table of formatters keyed
	/// by object name that is read from a translation file when the object is built.
	/// </summary>
	class ConfigTranslator
	{
		/// <summary>
		/// Passed to each formatter's describe call in print; nothing else here reads it.
		/// </summary>
		private ObjectMetadata metadata_;
		/// <summary>
		/// Consulted only while formatters are built, so changing it after construction has no
		/// effect on formatters already loaded.
		/// </summary>
		private bool showHidden_ = false;
		private bool showDebug_ = false;
		private bool showSecret_ = false;
		private bool showInvalid_ = false;

		/// <summary>
		/// Keyed by the "key" value of each translation file entry and looked up in print by
		/// ObjectName.NameOnly. When a key appears more than once, the first entry is kept.
		/// </summary>
		private Dictionary<String, ConfigObjectFormatter> formatters_ = new Dictionary<String, ConfigObjectFormatter>();

		/// <summary>
		/// The show flags are assigned before the formatter stream is parsed, because
		/// add_Formatter_from_dict reads them to choose between real, masked and ignore formatters.
		/// Assigning them after the call would have no effect.
		/// </summary>
		public ConfigTranslator(ObjectMetadata translation, Stream formatters, bool showHidden = false, bool showDebug = false, bool showInvalid = false, bool showSecret = false)
		{
			showInvalid_ = showInvalid;
			showHidden_ = showHidden;
			showDebug_ = showDebug;
			showSecret_ = showSecret;
			this.metadata_ = translation;
			parse_object_translation_file(formatters);
		}

		/// <summary>
		/// Used in interperet_changes to fetch the placeholder texts shown as the before-value of
		/// an object that has no current element.
		/// </summary>
		static private ResHelpers.ResHelper F = new ResHelpers.ResHelper("[find]SharedControls", true);

		/// <summary>
		/// Splits the packed output.suppressible_outputs word in config into one two-bit friendly
		/// object per output, for outputs that the reference set shows to exist. Each new object is
		/// marked read/write and tagged through FakeObjects.Friendly, so remove_friendly_objects
		/// can strip it again later.
		/// </summary>
		public static void add_friendly_objects(Snmp.SnmpSet reference, Snmp.SnmpSet config)
		{
			Snmp.SnmpElement snmpElement;
			bool isTcg = false;
			// Looking up system.model here is what later decides whether the amirig field is
			// added.
			if (reference.TryGetValue("system.model", out snmpElement) && snmpElement.String.Contains("TCG"))
			{
				isTcg = true;
			}

			if (config.TryGetValue("output.suppressible_outputs", out snmpElement))
			{
				// If the reference has no output.port_designator.1, an output counts as present
				// when its output.type.N exists. Otherwise it counts as present when its port
				// designator exists and is not "NF".
				bool validSuppressible = reference.ContainsKey("output.port_designator.1");

				// The word is copied out before the loop because snmpElement is overwritten by the
				// TryGetValue calls inside it.
				uint suppressible = snmpElement.UInt32;
				// Outputs 1 to 7 sit at bits i*2 and i*2+1. For example, 0x24 gives output 1 =
				// (0x24 >> 2) & 3 = 1 and output 2 = (0x24 >> 4) & 3 = 2.
				for (int i = 1; i < 8; i++)
				{
					if ((!validSuppressible && reference.ContainsKey(string.Format("output.type.{0}", i))) || 
					(reference.TryGetValue(string.Format("output.port_designator.{0}", i), out snmpElement) && snmpElement.String != "NF"))
					{
						config.Set("output.suppressible", i, (suppressible >> (i * 2)) & 0x03);
						config.SetAccess(string.Format("output.suppressible.{0}", i), SnmpElement.AccessType.ReadWrite, FakeObjects.Friendly((uint)i));
					}
				}
				if (reference.TryGetValue("serial.string.1", out snmpElement))
				{
					// The serial port's field is the top two bits, bits 30 and 31.
					config.Set("serial.suppressible.1", (suppressible >> 30) & 0x03);
					config.SetAccess("serial.suppressible.1", SnmpElement.AccessType.ReadWrite, FakeObjects.Friendly(15));
				}
				if (isTcg)
				{
					// Reads bits 8 and 9, the same bits the loop above reads for output 4.
					config.Set("output.amirig.suppressible", (suppressible >> 8) & 0x03);
					config.SetAccess("output.amirig.suppressible", SnmpElement.AccessType.ReadWrite, FakeObjects.Friendly(4));
				}
			}
		}

		public bool ShowSecret
		{
			set { showSecret_ = value; }
			get { return showSecret_; }
		}

		/// <summary>
		/// Removes every entry whose tag has the friendly marker in its high 16 bits, which undoes
		/// add_friendly_objects.
		/// </summary>
		public static void remove_friendly_objects(SnmpSet config)
		{
			// The matching keys are copied into a list first, because removing entries while
			// enumerating config itself would break the enumeration.
			foreach (String item in config.Where(x => (x.Value.Tag & 0xFFFF0000u) == FakeObjects.SpecialTagFriendly).Select(x => x.Key).ToList())
			{
				config.Remove(item);
			}
		}

		/// <summary>
		/// Builds one formatter from a parsed translation file entry and registers it under
		/// dict["key"]. The entry must hold "type" and "key", and the parser always adds "linked"
		/// and "invalid" (possibly null), so those indexers do not throw. If the type is unknown or
		/// a required field is missing, result stays null and nothing is registered.
		/// </summary>
		private void add_Formatter_from_dict(Dictionary<string, string> dict)
		{
			ConfigObjectFormatter result = null;
			bool ignore = false;
			bool debug = false;
			bool password = false;
			bool lookup_format = false;

			if (!dict.ContainsKey("type"))
                return;

			var type = dict["type"];
			// Leading flag characters are stripped off the type one at a time. For example,
			// "*+simple" sets ignore and password and leaves "simple".
			while (type.Length > 0 && !lookup_format)
			{
				switch (type.First())
				{
					case '*':
						{
							ignore = true;
							break;
						}
					case '!':
						{
							debug = true;
							break;
						}
					case '+':
						{
							password = true;
							break;
						}
					default:
						{
							// The continue restarts the while loop, whose condition is now false.
							// The loop therefore exits before Substring, so the first character of
							// the real type name is kept.
							lookup_format = true;
							continue;
						}
				}
				type = type.Substring(1);
			}

			// With showInvalid_ set, the linked list is discarded for every formatter built from
			// this entry.
			if (showInvalid_) dict["linked"] = null;

			// The checks run in a fixed order: ignore first, then debug, then password. A hidden
			// entry is suppressed even if it is also marked as a password. These branches index
			// name_format directly, so an entry flagged this way must supply it, or the Dictionary
			// indexer throws.
			if (ignore && !showHidden_)
			{
				result = new ConfigObjectIgnoreFormatter(dict["name_format"]);
			}
			else if (debug && !showDebug_)
			{
				result = new ConfigObjectIgnoreFormatter(dict["name_format"]);
			}
			else if (password && !showSecret_)
			{
				// A password entry that may not be shown still gets a formatter, created with the
				// password flag set, whatever its underlying type.
				result = new ConfigObjectFormatter(dict["name_format"], dict["linked"], dict["invalid"], true);
			}
			else
			{
				switch (type)
				{
					case "enum":
						{
							// An enum entry needs name_format plus either "options" (comma
							// separated) or "soptions" (pipe separated). If both are present,
							// "options" wins.
							if (!dict.ContainsKey("name_format") || (!dict.ContainsKey("options") && !dict.ContainsKey("soptions")))
							{
								break;
							}
							if (dict.ContainsKey("options"))
							{
								result = new ConfigObjectEnumFormatter(dict["name_format"], dict["linked"], dict["invalid"], dict["options"].Split(','));
							}
							else
							{
								result = new ConfigObjectEnumFormatter(dict["name_format"], dict["linked"], dict["invalid"], dict["soptions"].Split('|'));
							}
							break;
						}
					case "submask":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectGroupSubscriptionMaskFormatter(dict["name_format"], dict["linked"], dict["invalid"]);
							break;
						}
					case "license":
						{
							if (!dict.ContainsKey("combined_name"))
							{
								break;
							}
							result = new ConfigObjectLicensesFormatter(dict["name_format"], dict["combined_name"]);
							break;
						}
					case "priority":
						{
							if (!dict.ContainsKey("combined_name"))
							{
								break;
							}
							result = new ConfigObjectPriorityFormatter(dict["name_format"], dict["combined_name"]);
							break;
						}
					case "oldntprate":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectNTPRateFormatter(dict["name_format"]);
							break;
						}
					case "simple":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectFormatter(dict["name_format"], dict["linked"], dict["invalid"], false);
							break;
						}
					case "bignum":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectFormatter(dict["name_format"], dict["linked"], dict["invalid"], false);
							break;
						}
					case "password":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectFormatter(dict["name_format"], dict["linked"], dict["invalid"], true);
							break;
						}
					case "hexversion":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectHexVersionFormatter(dict["name_format"]);
							break;
						}
					case "slaveaccess":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectSlaveAccessFormatter(dict["name_format"]);
							break;
						}
					case "dst":
						{
							if (!dict.ContainsKey("combined_name"))
							{
								break;
							}
							result = new ConfigObjectDSTTransitionFormatter(dict["name_format"], dict["combined_name"]);
							break;
						}
					case "multipart_time":
						{
							if (!dict.ContainsKey("combined_name"))
							{
								break;
							}
							result = new ConfigObjectTimeTransitionFormatter(dict["name_format"], dict["combined_name"]);
							break;
						}
					case "time":
						{
							if (!dict.ContainsKey("name_format") || !dict.ContainsKey("unit"))
							{
								break;
							}
							result = new ConfigObjectTimeFormatter(dict["name_format"], dict["unit"], dict.ContainsKey("suffix") ? dict["suffix"] : null);
							break;
						}
					case "pulse":
						{
							if (!dict.ContainsKey("combined_name"))
                            {
								break;
							}
							result = new ConfigObjectPulseFormatter(dict["name_format"],dict["linked"],dict["invalid"],dict["combined_name"]);
							break;
						}
					case "subtract":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							// value_objects is read without a ContainsKey check, so a subtract
							// entry must provide it.
							result = new ConfigObjectSubtractFormatter(dict["name_format"], dict["value_objects"].Split(','));
							break;
						}
					case "ethernet":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectEthernetFormatter(dict["name_format"]);
							break;
						}
					case "bytetoascii":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectMD5Formatter(dict["name_format"], dict["linked"]);
							break;
						}
					case "oid":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectOIDFormatter(dict["name_format"]);
							break;
						}
					case "hardware":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectHardwareFormatter(dict["name_format"], dict["combined_name"]);
							break;
						}
					case "user":
						{
							if (!dict.ContainsKey("name_format"))
							{
								break;
							}
							result = new ConfigObjectUserFormatter(dict["name_format"]);
							break;
						}
				}
			}

			// ordering comes from the file or from the parser's running count. dont_print is
			// accepted in any case bool.TryParse allows, such as "True" or "false"; an unparsable
			// value leaves the formatter's default in place.
			if (result != null)
			{
				string hint;
				int hint_int;
				if (dict.TryGetValue("ordering", out hint) && Int32.TryParse(hint, out hint_int))
				{
					result.OrderHint = hint_int;
				}
				bool dontPrint;
				if (dict.TryGetValue("dont_print", out hint) && bool.TryParse(hint, out dontPrint))
				{
					result.DontPrint = dontPrint;
				}
				if (!formatters_.ContainsKey(dict["key"]))
				{
					formatters_.Add(dict["key"], result);
				}
			}
		}

		/// <summary>
		/// Produces the display entry for one object. Name defaults to the raw key, and the result
		/// stays empty if the key is absent from List. A formatter found by the key without its
		/// index fills the name, value and consumed keys. Otherwise the raw key names itself,
		/// counts as its only consumed key, and takes its value only from a valid element.
		/// </summary>
		internal PrintItem print(SnmpSet List, String key)
		{
			var result = new PrintItem();
			result.Name = key;
			result.Formatter = null;

			if (List.ContainsKey(key))
			{
				ObjectName objectName = new ObjectName(key);
				ConfigObjectFormatter formatter;
				if (formatters_.TryGetValue(objectName.NameOnly, out formatter))
				{
					result.Formatter = formatter;
					formatter.get_name(List, key, result);
					formatter.describe(metadata_, List, key, result);
				}
				else
				{
					result.Formatter = null;
					result.Processed = new String[] { key };
					SnmpElement element;
					if (List.TryGetValueNP(key, out element) && element != null && element.IsValid)
					{
						result.Value = element.String;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Writes heading followed by items joined by ", ". Once the running column passes 80 it
		/// ends the line after a comma, and the next line is indented by the heading's width so the
		/// values line up. For example, with heading "  linked: " (10 characters), continuation
		/// lines start with 10 spaces.
		/// </summary>
		public void write_list(StreamWriter s, IEnumerable<String> items, String heading)
		{
			s.Write(heading);
			int init = heading.Length;
			int col = init;
			using (var item = items.GetEnumerator())
			{
				if (item.MoveNext())
				{
					for (; ; )
					{
						// col is set to 0 only after a line break, so this branch marks the start
						// of a continuation line.
						if (col == 0)
						{
							s.Write("".PadRight(heading.Length));
							col = init;
						}
						s.Write(item.Current);
						col += item.Current.Length;

						if (!item.MoveNext())
						{
							s.WriteLine();
							break;
						}
						else if (col > 80)
						{
							s.WriteLine(",");
							col = 0;
						}
						else
						{
							s.Write(", ");
							col += 2;
						}
					}
				}
			}
		}
		/// <summary>
		/// Rebuilds the name_format value as written in the file: "pattern; unit" when a unit
		/// exists, otherwise the pattern alone.
		/// </summary>
		public string combined_pattern_and_unit(ConfigObjectFormatter f)
		{
			if (!string.IsNullOrEmpty(f.FormattUnit_))
			{
				return string.Format("{0}; {1}", f.namePattern_, f.FormattUnit_);
			}
			return f.namePattern_;
		}

		/// <summary>
		/// Writes the loaded formatters back in the layout parse_object_translation_file reads,
		/// ordered by each formatter's order hint. Each entry has a "type: key" header line,
		/// indented property lines and a trailing blank line. Disposing the StreamWriter at the end
		/// also closes output.
		/// </summary>
		public void write_object_translation_file(Stream output)
		{
			using (var s = new StreamWriter(output))
			{
				foreach (var e in formatters_.OrderBy(x => x.Value.orderHint_))
				{
					// write the translation
					if (e.Value is ConfigObjectIgnoreFormatter)
					{
						// An ignored entry is written back as a hidden simple entry, so any other
						// type it had before is lost.
						s.WriteLine("*simple: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					else if (e.Value is ConfigObjectEnumFormatter)
					{
						ConfigObjectEnumFormatter a = e.Value as ConfigObjectEnumFormatter;
						s.WriteLine("enum: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
						s.Write("  options: ");
						// 11 is the length of "  options: ". It serves as the starting column and
						// as the indent for continuation lines, in the same wrapping scheme as
						// write_list.
						int col = 11;
						using (var item = a.enumeration_.GetEnumerator())
						{
							if (item.MoveNext())
							{
								for (; ; )
								{
									if (col == 0)
									{
										s.Write("           ");
										col = 11;
									}
									// Each option is written as name(value), using the
									// enumeration's value followed by its key.
									String it = String.Format("{0}({1})", item.Current.Value, item.Current.Key);
									s.Write(it);
									col += it.Length;

									if (!item.MoveNext())
									{
										s.WriteLine();
										break;
									}
									else if (col > 80)
									{
										s.WriteLine(",");
										col = 0;
									}
									else
									{
										s.Write(", ");
										col += 2;
									}
								}
							}
						}
					}
					else if (e.Value is ConfigObjectLicensesFormatter)
					{
						ConfigObjectLicensesFormatter l = e.Value as ConfigObjectLicensesFormatter;
						s.WriteLine("license: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
						s.WriteLine("  combined_name: {0}", l.combinedNameFormat_);
					}
					else if (e.Value is ConfigObjectPriorityFormatter)
					{
						ConfigObjectPriorityFormatter f = e.Value as ConfigObjectPriorityFormatter;
						s.WriteLine("priority: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
						s.WriteLine("  combined_name: {0}", f.combinedNameFormat_);
					}
					else if (e.Value is ConfigObjectNTPRateFormatter)
					{
						s.WriteLine("oldntprate: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					else if (e.Value is ConfigObjectHexVersionFormatter)
					{
						s.WriteLine("hexversion: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					else if (e.Value is ConfigObjectSlaveAccessFormatter)
					{
						s.WriteLine("slaveaccess: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					else if (e.Value is ConfigObjectDSTTransitionFormatter)
					{
						ConfigObjectDSTTransitionFormatter f = e.Value as ConfigObjectDSTTransitionFormatter;
						s.WriteLine("dst: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
						s.WriteLine("  combined_name: {0}", f.combinedNameFormat_);
					}
					else if (e.Value is ConfigObjectTimeTransitionFormatter)
					{
						ConfigObjectTimeTransitionFormatter f = e.Value as ConfigObjectTimeTransitionFormatter;
						s.WriteLine("multipart_time: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
						s.WriteLine("  combined_name: {0}", f.combinedNameFormat_);
					}
					else if (e.Value is ConfigObjectTimeFormatter)
					{
						ConfigObjectTimeFormatter f = (e.Value as ConfigObjectTimeFormatter);
						s.WriteLine("time: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
						s.WriteLine("  unit: {0}", f.unitStr_);
						if (!String.IsNullOrEmpty(f.suffix_))
						{
							s.WriteLine("  suffix: {0}", f.suffix_);
						}
					}
					else if (e.Value is ConfigObjectPulseFormatter)
					{
						ConfigObjectPulseFormatter f = (e.Value as ConfigObjectPulseFormatter);
						s.WriteLine("pulse: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
						s.WriteLine("  combined_name: {0}", f.combinedNameFormat_);
					}
					else if (e.Value is ConfigObjectSubtractFormatter)
					{
						ConfigObjectSubtractFormatter f = (e.Value as ConfigObjectSubtractFormatter);
						s.WriteLine("subtract: {0}", e.Key);
						if (!string.IsNullOrEmpty(f.PrintUnit_))
						{
							// The subtract formatter keeps its unit in PrintUnit_ rather than
							// FormattUnit_, so combined_pattern_and_unit is not used here.
							s.WriteLine("  name_format: {0}; {1}", f.namePattern_, f.PrintUnit_);
						}
						else
						{
							s.WriteLine("  name_format: {0}", f.namePattern_);
						}
						write_list(s, f.objects_, "  value_objects: ");
					}
					else if (e.Value is ConfigObjectEthernetFormatter)
					{
						s.WriteLine("ethernet: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					else if (e.Value is ConfigObjectMD5Formatter)
					{
						s.WriteLine("bytetoascii: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					else if (e.Value is ConfigObjectOIDFormatter)
					{
						s.WriteLine("oid: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					else if (e.Value is ConfigObjectHardwareFormatter)
					{
						ConfigObjectHardwareFormatter f = (e.Value as ConfigObjectHardwareFormatter);
						s.WriteLine("hardware: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
						s.WriteLine("  combined_name: {0}", f.combinedNameFormat_);
					}
					else if (e.Value is ConfigObjectUserFormatter)
					{
						s.WriteLine("user: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					else if (e.Value is ConfigObjectGroupSubscriptionMaskFormatter)
					{
						s.WriteLine("submask: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					else
					{
						// The '+' prefix is written directly in front of "simple" to mark a
						// password, matching the flag prefix the parser strips.
						if (e.Value.isPassword_) s.Write("+");
						s.WriteLine("simple: {0}", e.Key);
						s.WriteLine("  name_format: {0}", combined_pattern_and_unit(e.Value));
					}
					if (e.Value.linkedObjects_ != null)
					{
						write_list(s, e.Value.linkedObjects_, "  linked: ");
					}

					// An invalid list is written only when it is non-empty, whereas linked is
					// written whenever it is non-null.
					if (e.Value.invalid_ != null && e.Value.invalid_.Length != 0)
					{
						write_list(s, e.Value.invalid_, "  invalid: ");

					}
					if (e.Value.DontPrint)
					{
						s.WriteLine("  dont_print: True");
					}
					s.WriteLine();
				}
			}
		}
		public void dump_object_translation_templates(Stream output)
		{
			using (var s = new StreamWriter(output))
			{
				foreach (var e in formatters_)
				{
					if (!(e.Value is ConfigObjectIgnoreFormatter))
					{
						s.Write(e.Key);
						if (e.Value is ConfigObjectEnumFormatter)
						{
							ConfigObjectEnumFormatter f = e.Value as ConfigObjectEnumFormatter;
							s.Write(",enum,{0},{1}", e.Value.namePattern_, e.Value.FormattUnit_);
							foreach (var i in f.enumeration_)
							{
								s.Write(",");
								s.Write(i.Value);
							}
						}
						else if (e.Value is ConfigObjectLicensesFormatter)
						{
							ConfigObjectLicensesFormatter f = e.Value as ConfigObjectLicensesFormatter;
							s.Write(",licenses,{0},{1},", e.Value.namePattern_, e.Value.FormattUnit_);
							s.Write(f.combinedNameFormat_);
						}
						else if (e.Value is ConfigObjectPriorityFormatter)
						{
							ConfigObjectPriorityFormatter f = e.Value as ConfigObjectPriorityFormatter;
							s.Write(",priority,{0},{1},", e.Value.namePattern_, e.Value.FormattUnit_);
							s.Write(f.combinedNameFormat_);
						}
						else if (e.Value is ConfigObjectNTPRateFormatter)
						{
							s.Write(",ntprateold,{0},{1}", e.Value.namePattern_, e.Value.FormattUnit_);
						}
						else if (e.Value is ConfigObjectHexVersionFormatter)
						{
							s.Write(",hexversion,{0},{1}", e.Value.namePattern_, e.Value.FormattUnit_);
						}
						else if (e.Value is ConfigObjectSlaveAccessFormatter)
						{
							s.Write(",slaveaccess,{0},{1}", e.Value.namePattern_, e.Value.FormattUnit_);
						}
						else if (e.Value is ConfigObjectDSTTransitionFormatter)
						{
							ConfigObjectDSTTransitionFormatter f = (e.Value as ConfigObjectDSTTransitionFormatter);
							s.Write(",dsttransition,{0},{1},", e.Value.namePattern_, e.Value.FormattUnit_);
							s.Write(f.combinedNameFormat_);
						}
						else if (e.Value is ConfigObjectTimeTransitionFormatter)
						{
							ConfigObjectTimeTransitionFormatter f = (e.Value as ConfigObjectTimeTransitionFormatter);
							s.Write(",timetransition,{0},{1},", e.Value.namePattern_, e.Value.FormattUnit_);
							s.Write(f.combinedNameFormat_);
						}
						else if (e.Value is ConfigObjectPulseFormatter)
						{
							ConfigObjectPulseFormatter f = (e.Value as ConfigObjectPulseFormatter);
							s.Write(",pulse,{0},{1},", e.Value.namePattern_, e.Value.FormattUnit_);
							s.Write(f.combinedNameFormat_);
						}
						else if (e.Value is ConfigObjectTimeFormatter)
						{
							ConfigObjectTimeFormatter f = e.Value as ConfigObjectTimeFormatter;
							s.Write(",time,{0},{1},", e.Value.namePattern_, e.Value.FormattUnit_);
							s.Write(f.suffix_);
						}
						else if (e.Value is ConfigObjectSubtractFormatter)
						{
							ConfigObjectSubtractFormatter f = (e.Value as ConfigObjectSubtractFormatter);
							s.Write(",subtract,{0},{1},", e.Value.namePattern_, e.Value.FormattUnit_);
							s.Write(f.PrintUnit_);
						}
						else if (e.Value is ConfigObjectEthernetFormatter)
						{
							s.Write(",ethernet,{0},{1}", e.Value.namePattern_, e.Value.FormattUnit_);
						}
						else if (e.Value is ConfigObjectMD5Formatter)
						{
							s.Write(",btoa,{0},{1}", e.Value.namePattern_, e.Value.FormattUnit_);
						}
						else if (e.Value is ConfigObjectOIDFormatter)
						{
							s.Write(",oid,{0},{1}", e.Value.namePattern_, e.Value.FormattUnit_);
						}
						else if (e.Value is ConfigObjectHardwareFormatter)
						{
							ConfigObjectHardwareFormatter f = e.Value as ConfigObjectHardwareFormatter;
							s.Write(",hardware,{0},{1},", e.Value.namePattern_, e.Value.FormattUnit_);
							s.Write(f.combinedNameFormat_);
						}
						else if (e.Value is ConfigObjectUserFormatter)
						{
							s.Write(",user,{0},{1}", e.Value.namePattern_, e.Value.FormattUnit_);
						}
						else if (e.Value != null)
						{
							s.Write(",simple,{0},{1}", e.Value.namePattern_, e.Value.FormattUnit_);
						}
						else
						{
							s.Write(",**error");
						}
						s.WriteLine();
					}
				}
			}
		}

		/// <summary>
		/// Reads the translation file. A line at column 0 of the form "type: key" starts an entry,
		/// and indented "name: value" lines add properties to it. A line indented deeper than the
		/// current property continues that property. Each finished entry gets linked, invalid and
		/// ordering defaults and is passed to add_Formatter_from_dict. A grouping pass then runs
		/// over the completed formatter table.
		/// </summary>
		public void parse_object_translation_file(Stream data)
		{
			var input = new StreamReader(data, new UTF8Encoding());
			string line;
			Dictionary<string, string> currentSetting = null;
			string currentName = null;
			int currentIndentation = 0;

			int orderHint = 0;

			while ((line = input.ReadLine()) != null)
			{
				int pos;
				// '#' starts a comment that runs to the end of the line, including inside quoted
				// values.
				if ((pos = line.IndexOf('#')) > -1)
				{
					line = line.Substring(0, pos);
				}
				if (line.Length == 0)
				{
					continue;
				}
				var clean_line = line.TrimStart();
				if (clean_line.Length == 0)
				{
					continue;
				}
				// Indentation counts the leading whitespace characters, so a tab and a space each
				// count as one.
				int indentation = line.Length - clean_line.Length;
				if (indentation == 0)
				{
					if ((pos = clean_line.IndexOf(':')) > -1)
					{
						currentName = null;
						// The previous entry is completed only when the next header appears. This
						// is why the last entry is completed again after the loop.
						if (currentSetting != null)
						{
							if (!currentSetting.ContainsKey("linked")) currentSetting.Add("linked", null);
							if (!currentSetting.ContainsKey("invalid")) currentSetting.Add("invalid", null);
							// An entry without an explicit ordering takes its position among
							// completed entries, counting from 0.
							if (!currentSetting.ContainsKey("ordering")) currentSetting.Add("ordering", orderHint.ToString());
							add_Formatter_from_dict(currentSetting);
							orderHint++;
						}
						var s = clean_line.Split(new char[] { ':' }, 2);
						if (s.Length > 1)
						{
							// The type is lower-cased and the key is kept as written apart from
							// trimming. The key is what later print lookups must match.
							currentSetting = new Dictionary<string, string>()
							{
								{"type",s[0].Trim().ToLower()},
								{"key",s[1].Trim()},
							};
							continue;
						}
						currentSetting = null;
					}
				}

				// This is a continuation line of the last property. For example, "options: a,"
				// followed by a deeper line "b" yields "a, b". A fully quoted continuation has its
				// quotes removed and is appended with no separating space.
				if (currentName != null && currentSetting != null && indentation > currentIndentation)
				{
					/* trim any whitespace from the end of the line, it adds nothing */
					clean_line = clean_line.TrimEnd();
					/* Multiline value */
					if (clean_line.First() == '"' && clean_line.Last() == '"' && clean_line.Length > 1)
					{
						currentSetting[currentName] += clean_line.Substring(1, clean_line.Length - 2);
					}
					else
					{
						currentSetting[currentName] += " ";
						currentSetting[currentName] += clean_line;
					}
				}
				else if (currentSetting != null)
				{
					// A property name may appear only once per entry, since Dictionary.Add throws
					// on a repeated name. Lines without a colon that are not continuations are
					// ignored.
					if ((pos = clean_line.IndexOf(':')) > -1)
					{
						currentName = clean_line.Substring(0, pos);
						clean_line = clean_line.Substring(pos + 1).Trim();
						// Surrounding double quotes are removed so that values can keep leading or
						// trailing spaces and '#'-free text intact.
						if (clean_line.Length > 1 && clean_line.First() == '"' && clean_line.Last() == '"')
						{
							clean_line = clean_line.Substring(1, clean_line.Length - 2);
						}
						currentSetting.Add(currentName, clean_line);
						currentIndentation = indentation;
					}
				}
			}
			if (currentSetting != null)
			{
				if (currentSetting["key"] == "debug.mask") Console.WriteLine("woo");
				if (currentSetting["key"] == "config.supervisor_mode") Console.WriteLine("hoo");
				if (!currentSetting.ContainsKey("linked")) currentSetting.Add("linked", null);
				if (!currentSetting.ContainsKey("invalid")) currentSetting.Add("invalid", null);
				if (!currentSetting.ContainsKey("ordering")) currentSetting.Add("ordering", orderHint.ToString());
				add_Formatter_from_dict(currentSetting);
				orderHint++;
			}

			// A name pattern with text before a colon, such as "Output: Mode", names a group.
			// Every formatter in that group gets as its OrderGroup the OrderHint of the first
			// formatter visited with that group name. interperet_changes uses this value to keep a
			// group's entries together when sorting.
			var groups = new Dictionary<String, Group<KeyValuePair<string, ConfigObjectFormatter>>>();
			foreach (var formatter in formatters_)
			{
				var pattern = formatter.Value.get_name_pattern();
				if (pattern != null)
				{
					int pos;
					if ((pos = pattern.IndexOf(':')) > 0)
					{
						string groupName = pattern.Substring(0, pos).Trim();
						Group<KeyValuePair<string, ConfigObjectFormatter>> group;
						if (!groups.TryGetValue(groupName, out group))
						{
							groups.Add(groupName, group = new Group<KeyValuePair<string, ConfigObjectFormatter>>(groupName, formatter.Value.OrderHint));
						}
						formatter.Value.OrderGroup = group.firstIndex;
					}
				}
			}
		}

		/// <summary>
		/// The access state attached to a change. HEADING marks a label row created by grouping
		/// rather than a real change.
		/// </summary>
		public enum ChangeState
		{
			OK,
			INACCESSABLE,
			READONLY,
			HEADING,
			LOG,
			ERROR,
		}

		public class ChangeDescription
		{
			public ChangeDescription(string objectName, string variable, string oldValue, string newValue, ChangeState state)
			{
				this.objectName = objectName;
				this.friendlyName = variable;
				this.oldValue = oldValue;
				this.newValue = newValue;
				this.state = state;
			}

			/// <summary>
			/// Builds a row with a new display name. Given an existing change, it copies that
			/// change's object, values and state. Given null, it becomes a HEADING row.
			/// </summary>
			public ChangeDescription(string variable, ChangeDescription cpy)
			{
				friendlyName = variable;
				if (cpy != null)
				{
					objectName = cpy.objectName;
					oldValue = cpy.oldValue;
					newValue = cpy.newValue;
					state = cpy.state;
				}
				else
				{
					state = ChangeState.HEADING;
				}
			}
			public String objectName;
			public String friendlyName;
			public String oldValue;
			public String newValue;
			public ChangeState state;
			/// <summary>
			/// A heading prints its name alone; any other row prints "name: old -&gt; new".
			/// </summary>
			public override string ToString()
			{
				if (state == ChangeState.HEADING)
				{
					return friendlyName;
				}
				return String.Format("{0}: {1} -> {2}", friendlyName, oldValue, newValue);
			}

		}

		/// <summary>
		/// Collects the entries that share a group name. firstIndex is where the group's header is
		/// inserted, and subName holds a bracketed part such as " (Port 2)" taken from an entry's
		/// name.
		/// </summary>
		class Group<T>
		{
			public int firstIndex = 0;
			public String name = "";
			public String subName = "";
			public List<T> items = new List<T>();
			public Group(String name, int idx)
			{
				this.name = name;
				this.firstIndex = idx;
			}
		}

		/// <summary>
		/// Moves every change whose display name has text before a colon into a group under that
		/// prefix. Each group is then reinserted as a block at the position of its first member,
		/// with a heading row when subHeadings is set. Entries without such a prefix stay where
		/// they are.
		/// </summary>
		public void groupChanges(List<ChangeDescription> changes, bool subHeadings = true)
		{
			var groups = new Dictionary<string, Group<ChangeDescription>>();
			Group<ChangeDescription> groupLabel;
			int i;

			for (i = 0; i < changes.Count; )
			{
				var item = changes[i];
				int pos;
				// pos > 0 requires at least one character before the colon, so a name that starts
				// with a colon is left ungrouped.
				if ((pos = item.friendlyName.IndexOf(':')) > 0)
				{
					String subName = null;
					if (item.friendlyName.Substring(pos + 1).TrimStart().StartsWith("("))
					{
						int bracketEnd = item.friendlyName.IndexOf(')', pos + 1);
						if (bracketEnd != -1)
						{
							// For "Output: (Port 2) Mode", pos is 6 and the closing bracket is at
							// 15, so subName becomes " (Port 2)", including its leading space. If
							// several entries in a group have a bracket, the last one seen sets
							// the group's subName.
							subName = item.friendlyName.Substring(pos + 1, bracketEnd - pos);
						}
					}
					String groupName = item.friendlyName.Substring(0, pos).Trim();
					if (!groups.TryGetValue(groupName, out groupLabel))
					{
						groups.Add(groupName, groupLabel = new Group<ChangeDescription>(groupName, i));
					}
					groupLabel.items.Add(item);
					if (subName != null)
					{
						groupLabel.subName = subName;
					}
					// i is not advanced after a removal, so firstIndex is recorded as a position
					// in the list with earlier grouped entries already taken out.
					changes.RemoveAt(i);
				}
				else
				{
					++i;
				}
			}

			i = 0;
			foreach (var itemSet in groups)
			{
				int idx = itemSet.Value.firstIndex + i;
				if (subHeadings)
				{
					if (itemSet.Value.subName != null)
					{
						changes.Insert(idx++, new ChangeDescription(itemSet.Key + " " + itemSet.Value.subName.Trim(), null));
					}
					else
					{
						changes.Insert(idx++, new ChangeDescription(itemSet.Key, null));
					}
				}
				foreach (var item in itemSet.Value.items)
				{
					if (subHeadings)
					{
						// The group prefix is stripped, then the sub name if the entry starts with
						// it, and the result is indented by two spaces. For example, "Output:
						// (Port 2) Mode" becomes "  Mode" under the heading "Output (Port 2)".
						string friendlyName = item.friendlyName.Substring(item.friendlyName.IndexOf(':') + 1).TrimStart();
						if (itemSet.Value.subName != null && friendlyName.StartsWith(itemSet.Value.subName.Trim()))
						{
							friendlyName = friendlyName.Substring(itemSet.Value.subName.Trim().Length).TrimStart();
						}
						friendlyName = "  " + friendlyName;
						changes.Insert(idx++, new ChangeDescription(friendlyName, item));
					}
					else
					{
						changes.Insert(idx++, item);
					}
				}
				i = i + idx - (itemSet.Value.firstIndex + i); // The header the items take up needs to be compensated for
			}
		}

		/// <summary>
		/// The same grouping as groupChanges, applied to print items, except that a heading row is
		/// always inserted. The heading is a PrintItem with an empty value, and each member is
		/// rewrapped with its shortened, indented name.
		/// </summary>
		public void groupPrintSettings(List<PrintItem> printStrings)
		{
			var groups = new Dictionary<string, Group<PrintItem>>();
			Group<PrintItem> groupLabel = null;

			int i;
			for (i = 0; i < printStrings.Count; )
			{
				var item = printStrings[i];
				int pos;
				if ((pos = item.Name.IndexOf(':')) > 0)
				{
					String subName = null;
					if (item.Name.Substring(pos + 1).TrimStart().StartsWith("("))
					{
						int bracketEnd = item.Name.IndexOf(')', pos + 1);
						if (bracketEnd != -1)
						{
							subName = item.Name.Substring(pos + 1, bracketEnd - pos);
						}
					}
					String groupName = item.Name.Substring(0, pos).Trim();
					if (!groups.TryGetValue(groupName, out groupLabel))
					{
						groups.Add(groupName, groupLabel = new Group<PrintItem>(groupName, i));
					}
					groupLabel.items.Add(item);
					if (subName != null)
					{
						groupLabel.subName = subName;
					}
					printStrings.RemoveAt(i);
				}
				else
				{
					++i;
				}
			}

			i = 0;
			foreach (var itemSet in groups)
			{
				int idx = itemSet.Value.firstIndex + i;
				if (itemSet.Value.subName != null)
				{
					printStrings.Insert(idx++, new PrintItem(itemSet.Key + " " + itemSet.Value.subName.Trim(), ""));
				}
				else
				{
					printStrings.Insert(idx++, new PrintItem(itemSet.Key, ""));
				}
				foreach (var item in itemSet.Value.items)
				{
					string friendlyName = item.Name.Substring(item.Name.IndexOf(':') + 1).TrimStart();
					if (itemSet.Value.subName != null && friendlyName.StartsWith(itemSet.Value.subName.Trim()))
					{
						friendlyName = friendlyName.Substring(itemSet.Value.subName.Trim().Length).TrimStart();
					}
					friendlyName = "  " + friendlyName;
					printStrings.Insert(idx++, new PrintItem(friendlyName, item));
				}
				i = i + idx - (itemSet.Value.firstIndex + i); // The header the items take up needs to be compensated for
			}
		}

		/// <summary>
		/// Formats each key in list that is not yet in processed. It keeps entries that are valid,
		/// have both a name and a value, and are not marked DontPrint. Results are sorted by the
		/// formatter's order hint, then by name; objects without a formatter use int.MaxValue and
		/// so come last. A caller may pass its own processed set so that later calls skip keys
		/// already covered.
		/// </summary>
		public List<PrintItem> printSettings(IEnumerable<String> list, SnmpSet values, SortedSet<String> processed=null)
		{
			if (processed == null)
			{
				processed = new SortedSet<string>();
			}
			var substitutions = new Dictionary<string, Tuple<int, PrintItem>>();
			if (list == null || values == null || values.Count == 0)
			{
				return new List<PrintItem>();
			}

			foreach (string key in list)
			{
				var item = new ObjectName(key);
				if (!processed.Contains(key))
				{
					var entry = print(values, key);
					if (entry.Name != null && entry.Value != null && entry.Valid)
					{
						if (entry.Formatter == null || !entry.Formatter.DontPrint)
						{
							substitutions.Add(key, new Tuple<int, PrintItem>(entry.Formatter != null ? entry.Formatter.OrderHint : int.MaxValue, entry));
						}
					}
					// Every key the formatter consumed is marked processed so it is not printed
					// again on its own. If the combined entry is invalid, any of those keys
					// already queued is removed from the output as well.
					if (entry.Processed != null)
					{
						foreach (string prev in entry.Processed)
						{
							if (!processed.Contains(prev))
							{
								processed.Add(prev);
							}
							if (!entry.Valid && substitutions.ContainsKey(prev))
							{
								substitutions.Remove(prev);
							}
						}
					}
				}
			}

			var printStrings = substitutions.Values.ToList();
			printStrings.Sort(delegate(Tuple<int, PrintItem> x, Tuple<int, PrintItem> y)
				{
					int cmpInt = x.Item1.CompareTo(y.Item1);
					if (cmpInt != 0)
					{
						return cmpInt;
					}
					return x.Item2.Name.CompareTo(y.Item2.Name);
				});

			return printStrings.Select(x => x.Item2).ToList<PrintItem>();
		}

		/// <summary>
		/// Goes through the changes and returns a list of things that need to be displayed, in a sorted fashion
		/// </summary>
		/// <param name="baseSettings">SnmpSet of existing settings, uses cached values if access permits, may be null - display will show uninitialised</param>
		/// <param name="changes">List of intended changes, should be only the settings that are to be changed</param>
		/// <param name="supervisor">Is the unit in supervisor mode so all values need to be displayed irrespective of the changes</param>
		/// <returns>List of items to display, is guarunteed to be null if no settings need to be changed</returns>
		public List<ChangeDescription> interperet_changes(Snmp.SnmpSet baseSettings, Snmp.SnmpSet changes, out Snmp.SnmpSet changeSnmpList, bool supervisor, bool log = false, bool summary = false)
		{
			// Collects the keys already covered by a printed entry, so an object read together
			// with its linked objects is reported once.
			SortedSet<string> processed = new SortedSet<string>();
			List<Tuple<UInt32, ChangeDescription>> listItems = null;
			changeSnmpList = new SnmpSet();

			if (baseSettings == null || changes == null || baseSettings.Count == 0 || changes.Count == 0)
			{
				return null;
			}

			// baseSettings is copied in first and changes second, so filtered represents the
			// settings as they will be after the change.
			SnmpSet filtered = new SnmpSet();
			if (baseSettings != null)
			{
				filtered.Set(baseSettings, true);
			}
			if (changes != null)
			{
				filtered.Set(changes, true);
			}

			foreach (var item in changes)
			{
				ChangeState change = ChangeState.OK;
				var setting = new ObjectName(item.Key);
				SnmpElement currentElement = null;
				SnmpElement newElement = null;
				baseSettings.TryGetValue(item.Key, out currentElement);
				bool found = filtered.TryGetValue(item.Key, out newElement);
                if (newElement != null && newElement.IsValid)
				{
					if (found)
					{
						// A change is passed on for sending when in supervisor mode, when there is
						// no valid current value, or when the text differs. An unchanged value is
						// left out of changeSnmpList.
						if (supervisor || currentElement == null || !currentElement.IsValid || currentElement.String != newElement.String)
						{
							changeSnmpList.Add(item.Key, newElement);
						}
					}

					if (!found)
					{
						change = ChangeState.INACCESSABLE;
					}
					else if (baseSettings.Access(item.Key) != SnmpElement.AccessType.ReadWrite)
					{
						change = ChangeState.READONLY;
					}
					// A key already consumed by an earlier combined entry is not described again,
					// although it may still have been added to changeSnmpList above.
					if (!processed.Contains(item.Key))
					{
						PrintItem entryBefore;
						// With no current element, the before-value is a placeholder:
						// "Uninitialized" (flagged) in log mode, "Not Set" when the key was found.
						// If the key was not found, the change is skipped entirely.
						if (currentElement == null)
						{
							entryBefore = new PrintItem();
							if (log)
							{
								entryBefore.Value = F.S("config_translator.value.uninitialised", "Uninitialized");
								entryBefore.Uninitialised = true;
							}
							else if (found)
							{
								entryBefore.Value = F.S("config_translator.value.not_set", "Not Set");
							}
							else
							{
								entryBefore.Value = F.S("config_translator.value.inaccessable", "Inaccessable");
								continue;
							}
							entryBefore.Valid = true;
						}
						else
						{
							entryBefore = print(baseSettings, item.Key);
						}
						var entryAfter = print(filtered, item.Key);
						bool shouldPrint = false;
						// An entry is listed only if at least one of the keys it consumed is
						// actually being sent and there is a value to show on one side or the
						// other.
						if (entryAfter.Processed != null)
						{
							foreach (string prev in entryAfter.Processed)
							{
								if (entryAfter.Name != null && changeSnmpList.ContainsKey(prev))
								{
									if (entryAfter.Value != null || entryBefore.Value != null)
									{
										shouldPrint = true;
									}
								}

								if (!processed.Contains(prev))
								{
									processed.Add(prev);
								}
							}
						}
						if (listItems == null)
						{
							listItems = new List<Tuple<UInt32, ChangeDescription>>();
						}

						// The sort key packs, from high bits to low: the sub-device index at bit
						// 28, the formatter's group at bit 18, the array index at bit 10, and the
						// order hint at bit 0. For example, sub-device 1, group 2, index 3 and
						// hint 5 give 0x10080C05.
						if (shouldPrint)
						{
							UInt32 sortOrder = 0;
							var objectName = new ObjectName(item.Key);
							sortOrder |= (UInt32)(objectName.SubDeviceIndex << 28);
							if (entryAfter.Formatter != null)
							{
								sortOrder |= (UInt32)(entryAfter.Formatter.OrderGroup << 18);
							}
							sortOrder |= (UInt32)(objectName.ArrayIndex << 10);
							if (entryAfter.Formatter != null)
							{
								sortOrder |= (UInt32)entryAfter.Formatter.OrderHint;
							}
							// In summary mode, items with an uninitialised before-value are
							// dropped. Items whose before and after text match are dropped too,
							// unless the key is syslog or error, or the text consists only of '*'
							// characters.
							if (summary)
							{
								if (entryBefore.Uninitialised)
								{
									// Never show
									continue;
								}
								else if (string.Equals(entryBefore.Value, entryAfter.Value) && item.Key != "syslog" && item.Key != "error")
								{
									// Do not show equal, but do not show cleared unless syslog and error
									if (string.IsNullOrEmpty(entryAfter.Value))
									{
										continue;
									}
									else if (entryAfter.Value.Count(x => x != '*') != 0)
									{
										continue;
									}
								}
							}
							listItems.Add(new Tuple<UInt32, ChangeDescription>(sortOrder, new ChangeDescription(item.Key, entryAfter.Name, entryBefore.Value, entryAfter.Value, change)));
						}
					}
				}
			}
			if (listItems == null)
			{
				/* There's nothing to print */
				return null;
			}
			// List.Sort is not stable, so items with equal sort keys may come out in any order.
			listItems.Sort(delegate(Tuple<UInt32, ChangeDescription> x, Tuple<UInt32, ChangeDescription> y)
				{
					int cmpInt = x.Item1.CompareTo(y.Item1);
					if (cmpInt != 0)
					{
						return cmpInt;
					}
					return 0;
				});

			return listItems.Select(x => x.Item2).ToList<ChangeDescription>();
		}
	}
}
