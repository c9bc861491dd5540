/*
 * Converts clock settings (SnmpSet name/element pairs) to and from three text forms: a nested XML
 * document rooted at ClockConfig, a "name = value" line format, and a CSV format that opens with
 * an OBJECTS header. For XML, Write turns each dotted setting name into a sortable Key of
 * segments, wraps array entries in group elements, can fold sections into Rijndael-CFB encrypted
 * Base64 blocks, and hands the sorted list to SnmpToXML. SnmpToXML nests elements by reusing the
 * prefix shared with the previous key. Read walks the XML, rebuilds a Key per element and passes
 * each leaf to ImportValue, recursing into decrypted blocks. Proxy auth data is produced on write
 * from the values SetProxyData stores, and is gathered into proxyData on read so ProxyData.verify
 * can check it.
 */
using Comms;
using ExtensionMethods;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Snmp
{
	/// <summary>
	/// Holds per-instance encryption and proxy state between calls, so EncryptionPassword,
	/// SkipEncrypted, EncryptAll and SetProxyData must be set before Write or Read.
	/// </summary>
	internal class AdvancedConfig
	{
		// keyed on index position
		private class KeySeg : IComparable<KeySeg>
		{
			/// <summary>
			/// Counts the children and text nodes seen under this element while reading; an end tag
			/// with a count of zero means the element was empty and is imported as an empty value.
			/// </summary>
			public int count;
			public string name;
			/// <summary>
			/// May be null; SnmpToXML writes each entry as an XML attribute of the element.
			/// </summary>
			public Dictionary<string, string> attributes;

			public KeySeg(string name, Dictionary<string, string> attributes)
			{
				count = 0;
				this.name = name;
				this.attributes = attributes;
			}

			/// <summary>
			/// Dictionary.Add throws ArgumentException if the attribute is already present, so a
			/// segment cannot be given the same attribute twice; the return value is always true.
			/// </summary>
			public bool SetAttribute(string attr, string value)
			{
				if (attributes == null) attributes = new Dictionary<string, string>();
				attributes.Add(attr, value);
				return true;
			}

			public bool HasAttribute(string attr)
			{
				if (attributes != null && attributes.ContainsKey(attr))
					return true;
				return false;
			}

			public override string ToString()
			{
				return name;
			}

			/// <summary>
			/// Uses a numeric "index" attribute first, then the name itself if it is all digits,
			/// else -1; so "port" with index="2" gives 2, a segment named "7" gives 7, and "system"
			/// gives -1.
			/// </summary>
			public int Index
			{
				get
				{
					int idx;

					if (HasAttribute("index"))
					{
						if (int.TryParse(attributes["index"], out idx))
							return idx;
					}

					if (int.TryParse(name, out idx))
						return idx;

					return -1;
				}
			}

			/// <summary>
			/// Appends the index attribute so that indexed siblings differ, e.g. "proxy_set" with
			/// index="1" becomes "proxy_set.1".
			/// </summary>
			public string ComparableName
			{
				get
				{
					if (HasAttribute("index"))
						return string.Format("{0}.{1}", name, attributes["index"]);
					else
						return name;
				}
			}

			/// <summary>
			/// Orders numerically by Index first, so "2" sorts before "10", which a string compare
			/// would reverse; segments without an index all share -1 and fall back to comparing
			/// their names.
			/// </summary>
			public int CompareTo(KeySeg b)
			{
				int index = this.Index;
				int otherIndex = b.Index;

				if (index != otherIndex)
				{
					return index - otherIndex;
				}
				return ComparableName.CompareTo(b.ComparableName);
			}
		}

		// keyed on index position
		private class Key : List<KeySeg>, IComparable<Key>
		{
			/// <summary>
			/// Selects the device element in SnmpToXML and sets bits 16 and up of PreIndex, so
			/// every key of one device sorts together.
			/// </summary>
			public int SubDeviceIndex { get; set; }

			/// <summary>
			/// Splits the name from ObjectName.WithIndex on dots; a segment that begins with a
			/// digit but also holds other characters gets an "xsetting_" prefix, because an XML
			/// element name cannot begin with a digit, and ImportValue strips that prefix again.
			/// All-digit segments are kept as they are.
			/// </summary>
			public Key(string inp)
				: this()
			{
				ObjectName input = new ObjectName(inp);

				SubDeviceIndex = input.SubDeviceIndex;

				string[] keysegs = input.WithIndex.Split('.');
				foreach (var keyseg in keysegs)
				{
					if (keyseg.First() >= '0' && keyseg.First() <= '9')
					{
						if (keyseg.Count(x => x < '0' || x > '9') > 0)
						{
							Add(new KeySeg(String.Format("xsetting_{0}", keyseg), null));
							continue;
						}
					}
					Add(new KeySeg(keyseg, null));
				}
			}

			/// <summary>
			/// Ranks the known top-level sections so system, target, credentials and file_info are
			/// written first, in that order; each Key builds its own copy.
			/// </summary>
			Dictionary<string, int> headOrder = new Dictionary<string, int>();

			public Key()
			{
				headOrder.Add("system", 0);
				headOrder.Add("target", 1);
				headOrder.Add("credentials", 2);
				headOrder.Add("file_info", 3);
			}

			public Dictionary<string, string> Attributes
			{
				get
				{
					return this.Last().attributes;
				}
				set
				{
					this.Last().attributes = value;
				}
			}

			/// <summary>
			/// Compares PreIndex (device and section rank) first, then segment by segment; when one
			/// key is a prefix of the other the shorter sorts first, so a parent comes before its
			/// children.
			/// </summary>
			public int CompareTo(Key key)
			{
				int cmp, preIndex = PreIndex;
				int otherPreIndex = key.PreIndex;
				if (preIndex != otherPreIndex)
					return preIndex - otherPreIndex;

				int keyLength = Math.Max(key.Count, Count);
				for (int idx = 0; idx < keyLength; idx++)
				{
					if (idx >= Count)
						return -1;
					if (idx >= key.Count)
						return 1;

					if ((cmp = this[idx].CompareTo(key[idx])) != 0)
						return cmp;
				}
				return 0;
			}

			/// <summary>
			/// TryGetValue writes 0 on a miss, so a miss is replaced by 0xffff, ranking unknown
			/// sections after the four known ones; e.g. "target.model" on device 2 gives 1 | (2
			/// &lt;&lt; 16) = 0x20001.
			/// </summary>
			private int PreIndex
			{
				get
				{
					int val = 0;
					if (!headOrder.TryGetValue(this[val].name, out val))
						val = 0xffff;
					return (val | (SubDeviceIndex << 16));
				}
			}

			/// <summary>
			/// Joins the segment names only, without index attributes; Write matches
			/// encryptedSections against this.
			/// </summary>
			public string ObjectName
			{
				get
				{
					return string.Join(".", this.Select(x => x.name));
				}
			}

			/// <summary>
			/// Goes through ObjectName.Full with the device index; Write uses this string to match
			/// encryptedSettings and as the prefix of encrypted section blocks.
			/// </summary>
			public override string ToString()
			{
				return new ObjectName(ObjectName, SubDeviceIndex).Full;
			}
		} // public class Key

		/// <summary>
		/// Describes an array setting family: baseK is the name prefix, indexPos is the 1-based
		/// segment that receives the index attribute, and groupName is the wrapper element inserted
		/// before it.
		/// </summary>
		private struct ArraySpec
		{
			public string baseK;
			public int indexPos;
			public string groupName;

			public ArraySpec(string baseK, int indexPos, string groupName)
			{
				this.baseK = baseK;
				this.indexPos = indexPos;
				this.groupName = groupName;
			}
		}

		/// <summary>
		/// Searched in order and the first match wins, so longer prefixes such as "output.irig."
		/// have to stay ahead of shorter ones like "output.".
		/// </summary>
		private static ArraySpec[] arrays = new ArraySpec[]
		{
			new ArraySpec("ntp.key.", 2, "keys"),
			new ArraySpec("ptp.port.", 2, "ports"),
			new ArraySpec("ptp.telecom.master.", 3, "masters"),
			new ArraySpec("subscription.", 1, "subscriptions"),
			new ArraySpec("ptp.port.", 2, "ports"),
			new ArraySpec("output.plugin.type.", 3, "types"),
			new ArraySpec("output.irig.", 2, "irig_outputs"),
			new ArraySpec("output.dcf77.", 2, "dcf77_outputs"),
			new ArraySpec("output.", 1, "outputs"),
			new ArraySpec("serial.", 1, "serial_ports"),
			new ArraySpec("user.admin.", 2, "password_changes"),
			new ArraySpec("user.", 1, "users"),
			new ArraySpec("group.access.", 2, "group_access"),
			new ArraySpec("group.", 1, "groups"),
			new ArraySpec("satellite.", 1, "satellites"),
			new ArraySpec("telecoms.", 1, "telecomss"),
			new ArraySpec("ptp.g8265.master.", 3, "g8265masters"),
			new ArraySpec("alarms.", 1, "alarms"),
		};

		/// <summary>
		/// Holds 16 bytes taken from the SHA-1 hash of the password, or null when no key is set.
		/// </summary>
		byte[] encryptionKey;
		/// <summary>
		/// Key.ToString strings whose settings Write gathers into one block named "encrypted".
		/// </summary>
		public List<string> encryptedSettings;
		/// <summary>
		/// Object-name prefixes whose settings Write encrypts as one block per contiguous run.
		/// </summary>
		public List<string> encryptedSections = new List<string>();
		/// <summary>
		/// When true, Write and Read carry on without a key instead of returning NEED_KEY.
		/// </summary>
		bool skipEncrypted;
		bool encryptAll;
		public bool Verbose { get; set; }

		string proxyUserName;
		AuthenticationMethod proxyAuthMethod;
		byte[] proxyAuthSecret;
		/// <summary>
		/// Filled by Read and kept across recursive reads of encrypted blocks.
		/// </summary>
		internal ProxyData proxyData;

		/// <summary>
		/// Collects, per proxy set, the stored auth blob, check hash, object count, user and the
		/// ordered names of the objects that set covers.
		/// </summary>
		internal class ProxyData
		{
			public class ProxySet
			{
				public byte[] auth;
				public byte[] check;
				public string user;
				public int count;
				public List<string> objects = new List<string>();

				/// <summary>
				/// Grows the list with nulls until idx fits, so objects may arrive in any order;
				/// any gap left unfilled makes pack fail.
				/// </summary>
				public void addObject(string name, int idx)
				{
					for (; idx >= objects.Count; objects.Add(null)) ;
					objects[idx] = name;
				}
			}

			/// <summary>
			/// Grows the list with nulls and creates the set on first use; ImportValue calls it
			/// with the 0-based proxy_set number.
			/// </summary>
			public ProxySet getSet(int idx)
			{
				for (; idx >= sets.Count; sets.Add(null)) ;
				if (sets[idx] == null)
					sets[idx] = new ProxySet();
				return sets[idx];
			}

			public bool Valid
			{
				get { return sets.Count > 0; }
			}

			/// <summary>
			/// Rebuilds each set's proxy data through ProxyCalc from the current values of its
			/// objects, using the stored auth and no secret. It returns null if a set is missing,
			/// its count differs from its object list, an object is absent from settings, or
			/// ProxyCalc does not return exactly one entry. It also returns null when there are no
			/// sets at all.
			/// </summary>
			public List<byte[]> pack(SnmpSet settings, bool verify)
			{
				List<byte[]> result = null;
				foreach (ProxySet set in sets)
				{
					if (set == null)
						return null;
					if (set.count != set.objects.Count)
						return null;
					var kv = new List<KeyValuePair<string, SnmpElement>>();
					var auth = new List<Tuple<int, byte[]>>();
					auth.Add(new Tuple<int, byte[]>(set.count, set.auth));

					foreach (string name in set.objects)
					{
						if (name == null || !settings.ContainsKey(name))
							return null;
						kv.Add(new KeyValuePair<string, SnmpElement>(null, settings[name]));
					}
					var outTuple = ClockConnectionTNC.ProxyCalc(set.user, kv, auth, AuthenticationMethod.AUTH_NONE, null);
					if (outTuple == null || outTuple.Count != 1)
						return null;
					// The check value is the SHA-1 of this same ProxyCalc output, as computed in
					// SortAndGenerateHashes, so a changed value or order makes the hashes differ.
					if (verify)
					{
						SHA1 hash = SHA1.Create();
						byte[] inp = outTuple.First().Item1;

						hash.TransformFinalBlock(inp, 0, inp.Length);
						if (!set.check.Compare(hash.Hash, 0))
							return null;
					}
					if (result == null)
						result = new List<byte[]>();
					result.Add(outTuple.First().Item1);
				}
				return result;
			}

			/// <summary>
			/// True only when every set packs and its hash matches the stored check.
			/// </summary>
			public bool verify(SnmpSet settings)
			{
				return pack(settings, true) != null;
			}

			public List<ProxySet> sets = new List<ProxySet>();
		}

		public AdvancedConfig()
		{
			Verbose = false;
		}

		/// <summary>
		/// Needs user.own.name, user.own.auth_secret and user.own.auth_method; if any is missing it
		/// clears proxyUserName, and Write then skips proxy hash generation.
		/// </summary>
		public bool SetProxyData(SnmpSet data)
		{
			if (data.ContainsKey("user.own.name"))
			{
				proxyUserName = data["user.own.name"].String;
			}
			else
			{
				proxyUserName = null;
				return false;
			}
			if (data.ContainsKey("user.own.auth_secret")
				 && data.ContainsKey("user.own.auth_method"))
			{
				proxyAuthSecret = data["user.own.auth_secret"].ByteArray;
				proxyAuthMethod = (AuthenticationMethod)data["user.own.auth_method"].Int32;
			}
			else
			{
				proxyUserName = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Derives a 128-bit key by hashing the UTF-8 password with SHA-1 and keeping the first 16
		/// of its 20 bytes; ReadAVP and WriteAVP derive it the same way. Setting a password turns
		/// SkipEncrypted off, and null removes the key.
		/// </summary>
		public string EncryptionPassword
		{
			set
			{
				skipEncrypted = false;
				if (value == null)
				{
					encryptionKey = null;
					return;
				}
				SHA1 hash = SHA1.Create();
				byte[] val = Encoding.UTF8.GetBytes(value);
				hash.TransformFinalBlock(val, 0, val.Length);
				encryptionKey = hash.Hash;
				Array.Resize(ref encryptionKey, 16);
			}
		}

		/// <summary>
		/// Turning this on also turns SkipEncrypted off, so Write then returns NEED_KEY if no key
		/// is set.
		/// </summary>
		public bool EncryptAll
		{
			get
			{
				return encryptAll;
			}
			set
			{
				encryptAll = value;
				if (encryptAll)
				{
					skipEncrypted = false;
				}
			}
		}

		/// <summary>
		/// Setting this either way drops the key, so set it before EncryptionPassword or the
		/// password is lost.
		/// </summary>
		public bool SkipEncrypted
		{
			get
			{
				return skipEncrypted;
			}
			set
			{
				skipEncrypted = value;
				encryptionKey = null;
			}
		}

		/// <summary>
		/// Needs the elements sorted by Key so that settings sharing a prefix are adjacent. It
		/// keeps the last written path open and closes or opens only the segments that differ. It
		/// returns false only when the XmlWriter cannot be created.
		/// </summary>
		private bool SnmpToXML(ObjectMetadata metadata, IEnumerable<KeyValuePair<Key, SnmpElement>> elements, XmlWriterSettings xsettings, Stream destination)
		{
			if (xsettings == null)
				xsettings = new XmlWriterSettings();

			XmlWriter xwriter;
			try
			{
				xwriter = XmlWriter.Create(destination, xsettings);
			}
			catch (ArgumentException) //destination is null

			{
				return false;
			}

			// Mirrors the stack of currently open elements below ClockConfig or the device
			// element.
			Key lastKey = new Key();

			xwriter.WriteStartDocument();
			xwriter.WriteStartElement("ClockConfig");
			xwriter.WriteAttributeString("version", "1.0");

			// Zero means no device element is open.
			int lastSubDevice = 0;
			foreach (var el in elements)
			{
				// compare prefixes
				int idx = 0;

				// The shared prefix is only counted within one device; after a device change idx
				// stays 0 and every open element is closed.
				if (lastSubDevice == el.Key.SubDeviceIndex)
				{
					for (idx = 0; idx < el.Key.Count && idx < lastKey.Count; idx++)
					{
						if (el.Key[idx].CompareTo(lastKey[idx]) != 0)
							break;
					}
				}

				// Closes elements deeper than the shared prefix, e.g. going from a.b.c to a.d
				// closes c and b.
				while (idx < lastKey.Count)
				{
					xwriter.WriteEndElement();
					lastKey.RemoveAt(lastKey.Count - 1);
				}

				// Closes the previous device element and opens the new one; Write has already
				// raised SubDeviceIndex by one, hence the minus one here.
				if (lastSubDevice != el.Key.SubDeviceIndex)
				{
					if (lastSubDevice != 0)
						xwriter.WriteEndElement();
					xwriter.WriteStartElement("device");
					// xparse counts from zero
					xwriter.WriteAttributeString("index", (el.Key.SubDeviceIndex - 1).ToString());
					xwriter.WriteAttributeString("id", ObjectName.subDeviceID(el.Key.SubDeviceIndex - 1));
					lastSubDevice = el.Key.SubDeviceIndex;
				}

				// Opens the segments past the shared prefix and records them, attributes included,
				// as the new open path.
				for (int i = lastKey.Count; i < el.Key.Count; i++)
				{
					string name = el.Key[i].name;
					xwriter.WriteStartElement(name);
					// write out any attributes
					if (el.Key[i].attributes != null)
					{
						foreach (var attr in el.Key[i].attributes)
						{
							xwriter.WriteAttributeString(attr.Key, attr.Value);
						}
					}

					// add it to the list
					lastKey.Add(new KeySeg(el.Key[i].name, el.Key[i].attributes));
				}
				// These attributes have to come before WriteString, because an element's
				// attributes cannot follow its content; TrySetting reads them back.
				if (Verbose)
				{
					xwriter.WriteAttributeString("access", el.Value.Access.ToString());
					xwriter.WriteAttributeString("type", el.Value.BaseType.ToString());
					xwriter.WriteAttributeString("tag", el.Value.Tag.ToString());
				}
				// The leaf element stays open; the next element or the final loop closes it.
				xwriter.WriteString(el.Value.String);
			}
			// write out a final set of closes
			for (int i = 0; i < lastKey.Count; i++)
			{
				xwriter.WriteEndElement();
			}
			if (lastSubDevice != 0)
				xwriter.WriteEndElement();
			xwriter.WriteEndElement(); // ClockConfig
			xwriter.Flush();
			return true;
		}

		/// <summary>
		/// Sorts the changed settings with metadata, drops product code and serial number, and lets
		/// ProxyCalc split them into sets, filling authObjs with each set's object count and auth
		/// blob. Each object is then given a (set, position) pair by walking those counts: counts 3
		/// and 2 map five objects to (0,0), (0,1), (0,2), (1,0), (1,1). It returns null if the set
		/// counts disagree or the objects overrun them.
		/// </summary>
		public List<Tuple<int, byte[], byte[]>> SortAndGenerateHashes(ObjectMetadata metadata, IEnumerable<KeyValuePair<string, SnmpElement>> changed, out Dictionary<string, Tuple<int, int>> proxyList)
		{
			var authObjs = new List<Tuple<int, byte[]>>();
			authObjs.Clear();
			var ordered = metadata.SortSnmpSet(changed, true);

			string[] noProxy = { "system.product_code", "system.serial_number"};
			ordered.RemoveAll(x => noProxy.Contains(x.Key));

			// authObjs starts empty and is filled by ProxyCalc with one (count, auth) tuple per
			// proxy set.
			var hashed = ClockConnectionTNC.ProxyCalc(proxyUserName, ordered, authObjs, proxyAuthMethod, proxyAuthSecret);

			proxyList = null;
			int setIdx = 0;
			int objIdx = 0;
			if (hashed.Count != authObjs.Count)
				return null;
			proxyList = new Dictionary<string, Tuple<int, int>>();
			foreach (var el in ordered)
			{
				if (objIdx >= authObjs[setIdx].Item1)
				{
					if (++setIdx >= authObjs.Count)
						return null;
					objIdx = 0;
				}
				proxyList.Add(el.Key, new Tuple<int, int>(setIdx, objIdx));
				objIdx++;
			}

			// Each result is (count, auth, SHA-1 of the ProxyCalc output); ProxyData.pack
			// recomputes that hash on read to check the set.
			var ret = new List<Tuple<int, byte[], byte[]>>();
			for (int i = 0; i < authObjs.Count; i++)
			{
				SHA1 sha1 = SHA1.Create();

				sha1.TransformFinalBlock(hashed[i].Item1, 0, hashed[i].Item1.Length);
				ret.Add(new Tuple<int, byte[], byte[]>(authObjs[i].Item1, authObjs[i].Item2, sha1.Hash));
			}
			return ret;
		}

		/// <summary>
		/// Serialises the group to XML in memory, encrypts it and returns a single element holding
		/// the Base64 text, flagged encrypted="true" so Read decrypts and parses it as a nested
		/// document. Callers check encryptionKey before calling, since Encrypt needs a key.
		/// </summary>
		private KeyValuePair<Key, SnmpElement> EncryptSection(ObjectMetadata metadata, string encryptBaseKey, IEnumerable<KeyValuePair<Key, SnmpElement>> encryptValues)
		{
			MemoryStream stream = new MemoryStream();
			SnmpToXML(metadata, encryptValues, null, stream);
			// The base may be a plain name or a Key.ToString prefix; a trailing dot is trimmed so
			// the last segment is not empty.
			Key newKey = new Key(encryptBaseKey.TrimEnd('.'));
			newKey.Last().SetAttribute("encrypted", "true");

			// GetBuffer can be longer than the data written, so only stream.Length bytes are
			// encrypted.
			byte[] outBuff = stream.GetBuffer();
			outBuff = Encrypt(outBuff, stream.Length, encryptionKey);

			// Rounds the Base64 size up to a multiple of four; 36 bytes give 48 characters, and 20
			// bytes give 26.67, then 26, then 28.
			long sz = (long)(outBuff.Length * 4.0 / 3.0);
			if (sz % 4 != 0)
				sz += 4 - sz % 4;
			var encBuff = new char[sz];

			Convert.ToBase64CharArray(outBuff, 0, outBuff.Length, encBuff, 0);

			return new KeyValuePair<Key, SnmpElement>(newKey, new SnmpElement(null, new string(encBuff)));
		}

		public enum WriteResult
		{
			OK,
			NEED_KEY,
			ERROR
		}

		public WriteResult Write(ObjectMetadata metadata, SnmpSet general, SnmpSet settings, Stream destination)
		{
			return Write(metadata, (IEnumerable<KeyValuePair<string, SnmpElement>>)general, (IEnumerable<KeyValuePair<string, SnmpElement>>)settings, destination);
		}

		/// <summary>
		/// Builds a sorted key list in four stages: proxy-set records, the settings themselves
		/// (then general), encryption of the chosen parts, then XML output. NEED_KEY is returned
		/// before anything is written to destination.
		/// </summary>
		public WriteResult Write(ObjectMetadata metadata, IEnumerable<KeyValuePair<string, SnmpElement>> general, IEnumerable<KeyValuePair<string, SnmpElement>> settings, Stream destination)
		{
			SortedList<Key, SnmpElement> settingsList = new SortedList<Key, SnmpElement>();

			Dictionary<string, Tuple<int, int>> proxyList = null;

			// pre-generate the hashes
			List<Tuple<int, byte[], byte[]>> hashes = null;
			// Proxy hashes need both metadata for sorting and a user stored by SetProxyData; if
			// they cannot be built the file is written without proxy data.
			if (metadata != null && proxyUserName != null)
			{
				hashes = SortAndGenerateHashes(metadata, settings, out proxyList);
				if (hashes == null)
					proxyList = null;
				else
				{
					// generate pre-settings writes
					int i = 1;
					foreach (var item in hashes)
					{
						// The proxy_set segment gets index i, counting from 1; ImportValue
						// subtracts one so it lines up with the 0-based proxy_set attribute on
						// each setting.
						Key key = new Key("file_info.proxy_sets.proxy_set.auth");
						key[2].SetAttribute("index", i.ToString());
						settingsList.Add(key, new SnmpElement(null, item.Item2));

						key = new Key("file_info.proxy_sets.proxy_set.check");
						key[2].SetAttribute("index", i.ToString());
						settingsList.Add(key, new SnmpElement(null, item.Item3));

						key = new Key("file_info.proxy_sets.proxy_set.count");
						key[2].SetAttribute("index", i.ToString());
						settingsList.Add(key, new SnmpElement(null, item.Item1));

						key = new Key("file_info.proxy_sets.proxy_set.user");
						key[2].SetAttribute("index", i.ToString());
						settingsList.Add(key, new SnmpElement(null, proxyUserName));

						i++;
					}
				}
			}

			// Collects the names that occur on a sub-device (SubDeviceIndex above 0) so that only
			// those are written under device elements.
			var subdevices = new HashSet<string>();
			foreach (var setting in settings.Where(x => x.Key.StartsWith("device")))
			{
				ObjectName setKey = new ObjectName(setting.Key);
				if (setKey.SubDeviceIndex > 0)
				{
					subdevices.Add(setKey.WithIndex);
				}
			}
			// generate settings
			foreach (var setting in general == null ? settings : settings.Concat(general))
			{
				Tuple<int, int> proxyVal = null;
				proxyList?.TryGetValue(setting.Key, out proxyVal);

				ObjectName setKey = new ObjectName(setting.Key);
				Key key = new Key(setting.Key);

				// if there's only magical subdevice settings, don't index just parent device
				if (!subdevices.Contains(setKey.WithIndex))
					key.SubDeviceIndex = 0;
				else
				if (subdevices.Count > 0)
					// the xml uses base 0 for subdevices (vs the base 1 in OBJECTS), because the 0th device is "device"
					key.SubDeviceIndex++;

				// rewrite configs that use names for indexes
				if (setKey.ArrayIndex != 0)
				{
					bool found = false;
					foreach (var arr in arrays)
					{
						// The prefix is compared case-insensitively and must be shorter than the
						// name, so a name equal to the prefix never matches.
						if (arr.indexPos <= key.Count() && arr.baseK.Length < setKey.NameOnly.Length
						&& arr.baseK.Equals(setKey.NameOnly.Substring(0, arr.baseK.Length), StringComparison.InvariantCultureIgnoreCase))
						{
							key[arr.indexPos - 1].SetAttribute("index", key.Last().name);
							key.Insert(arr.indexPos - 1, new KeySeg(arr.groupName, null));
							key.RemoveAt(key.Count - 1);
							found = true;
							break;
						}
					}
					if (!found)
					{
						// Without a table entry the second-last segment takes the index and a
						// wrapper named after it with an added "s" is inserted: a, b, c, 4 becomes
						// a, b, cs, c[index=4].
						key[key.Count - 2].SetAttribute("index", key.Last().name);
						key.Insert(key.Count - 2, new KeySeg(String.Format("{0}s", key[key.Count - 2].name), null));
						key.RemoveAt(key.Count - 1);
					}
				}

				// Records where this object falls in the proxy hashes so Read can rebuild each set
				// in order.
				if (proxyVal != null)
				{
					key.Last().SetAttribute("proxy_set", proxyVal.Item1.ToString());
					key.Last().SetAttribute("proxy_order", proxyVal.Item2.ToString());
				}

				// SortedList.Add throws on a key that compares equal to one already present;
				// settings come before general, so a settings entry wins over a general one with
				// the same name.
				try
				{
					settingsList.Add(key, setting.Value);
				}
				catch (ArgumentException)
				{
					//duplicate settings, already added
				}
			}

			// Replaces the whole list with one encrypted "config" element.
			if (encryptAll)
			{
				if (encryptionKey == null)
					return WriteResult.NEED_KEY;
				var encSet = EncryptSection(metadata, "config", settingsList);
				settingsList.Clear();
				settingsList.Add(encSet.Key, encSet.Value);
			}
			else if (encryptedSettings != null)
			{
				List<KeyValuePair<Key, SnmpElement>> encKeys = null;
				foreach (var key in settingsList.ToList())
				{
					if (encryptedSettings.Contains(key.Key.ToString()))
					{
						if (encKeys == null)
							encKeys = new List<KeyValuePair<Key, SnmpElement>>();
						encKeys.Add(key);
					}
				}
				if (encKeys != null)
				{
					var encSet = EncryptSection(metadata, "encrypted", encKeys);
					settingsList.Add(encSet.Key, encSet.Value);
					foreach (var key in encKeys)
					{
						settingsList.Remove(key.Key);
					}
				}
			}
			else
			{
				// Because the list is sorted, the settings of one section are contiguous. The
				// first match starts a block, and later keys are gathered while their ToString
				// begins with the block prefix. The first key that does not match closes the block
				// and is then checked against the sections itself.
				string inEncBlock = null;
				List<KeyValuePair<Key, SnmpElement>> inEncBlockList = null;
				foreach (var key in settingsList.ToList())
				{
					if (inEncBlock != null)
					{
						if (key.Key.ToString().Length < inEncBlock.Length
							|| inEncBlock.CompareTo(key.Key.ToString().Substring(0, inEncBlock.Length)) != 0)
						{
							var encSet = EncryptSection(metadata, inEncBlock, inEncBlockList);
							settingsList.Add(encSet.Key, encSet.Value);
							inEncBlock = null;
							inEncBlockList = null;
						}
						else
						{
							inEncBlockList.Add(new KeyValuePair<Key, SnmpElement>(key.Key, key.Value));
							settingsList.Remove(key.Key);
							continue;
						}
					}
					foreach (var sect in encryptedSections)
					{
						if (key.Key.ObjectName.Length >= sect.Length
							&& sect.CompareTo(key.Key.ObjectName.Substring(0, sect.Length)) == 0)
						{
							// With no key and SkipEncrypted on, the setting is left in the list as
							// it is.
							if (encryptionKey == null)
							{
								if (!skipEncrypted)
									return WriteResult.NEED_KEY;
							}
							else
							{
								// Takes the prefix from ToString, lengthened by however many
								// characters ToString adds beyond ObjectName, so device details
								// are part of the block prefix.
								inEncBlock = key.Key.ToString().Substring(0, sect.Length + (key.Key.ToString().Length - key.Key.ObjectName.Length));
								inEncBlockList = new List<KeyValuePair<Key, SnmpElement>>();
								inEncBlockList.Add(new KeyValuePair<Key, SnmpElement>(key.Key, key.Value));
								settingsList.Remove(key.Key);
							}
						}
					}
				}
				// Closes a block still open when the list ends.
				if (inEncBlockList != null && inEncBlockList.Count > 0)
				{
					var encSet = EncryptSection(metadata, inEncBlock, inEncBlockList);
					settingsList.Add(encSet.Key, encSet.Value);
				}
			}

			{
				XmlWriterSettings xsettings = new XmlWriterSettings();
				xsettings.Indent = true;
				if (SnmpToXML(metadata, settingsList, xsettings, destination))
					return WriteResult.OK;
			}
			return WriteResult.ERROR;
		}

		public enum ReadResult
		{
			OK,
			NEED_KEY,
			BAD_KEY,
			BAD_XML,
			BAD_DATA,
			ERROR
		}

		// read from a file to a connection
		private bool TrySetting(Key key, ObjectMetadata metadata, SnmpSet settings, ObjectName objName, string value)
		{
			if (settings.ContainsKey(objName.Full))
			{
				settings.Set(objName.Full, value, settings[objName.Full].BaseType);
				return true;
			}

			SnmpElement.Base newType;
			if (key.Last().HasAttribute("type") && Enum.TryParse(key.Last().attributes["type"], out newType))
			{
				uint tag = 0;
				settings.Set(objName.Full, value, newType);
				// A tag attribute that does not parse leaves the tag at 0, and access is only set
				// when the access attribute parses.
				if (key.Last().HasAttribute("tag")
					&& !uint.TryParse(key.Last().attributes["tag"], out tag))
					tag = 0;
				SnmpElement.AccessType accTy;
				if (key.Last().HasAttribute("access")
					&& Enum.TryParse(key.Last().attributes["access"], out accTy))
					settings.SetAccess(objName.Full, accTy, tag);
				return true;
			}

			// known type, but we couldn't set it. this will result in STR
			ObjectInfo metaContent;
			if (metadata != null
				&& metadata.TryGetValue(objName, out metaContent))
			{
				// An empty Binary or IPAddress value is stored as null rather than as an empty
				// string.
				if ((metaContent.BaseType == SnmpElement.Base.Binary || metaContent.BaseType == SnmpElement.Base.IPAddress)
					&& value.Length == 0)
				{
					// we'll try a null set first
					settings.Set(objName.Full, null, metaContent.BaseType);
				}
				else
				{
					settings.Set(objName.Full, value, metaContent.BaseType);
				}

				settings.SetAccess(objName.Full, metaContent.GetAccess(objName.SubDeviceIndex), metaContent.Ordering | (uint)(objName.SubDeviceIndex << 13));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Turns a base-2 exponent into its value by shifting: "4" gives 16, and zero or a negative
		/// number gives 1. At 32 or more the bits shift out and the result is 0. Text that is not a
		/// number is returned unchanged.
		/// </summary>
		private string convert_log_value(string input)
		{
			int i;
			if (int.TryParse(input, out i))
			{
				UInt32 result = 1;
				for (; i > 0; i--)
					result <<= 1;
				return result.ToString();
			};
			return input;
		}

		/// <summary>
		/// Turns a raw interval into the exponent of the nearest power of two from 2^0 to 2^15; 100
		/// lies 36 from 64 and 28 from 128, so it gives 7. On a tie the lower exponent wins because
		/// the compare is strict. Zero or text that is not a number gives "127".
		/// </summary>
		private string convert_raw_value(string input)
		{
			int raw;
			if (int.TryParse(input, out raw))
			{
				if (raw == 0)
					return "127";

				int index = 0;
				int bestIndex = 0;
				decimal expVal = 1;
				// The starting best of 32768 means a value farther than that from every power,
				// such as 70000, never updates bestIndex and gives "0".
				decimal best = 32768;
				do
				{
					decimal diff = raw - expVal;
					if (diff < 0)
						diff = -diff;
					if (diff < best)
					{
						best = diff;
						bestIndex = index;
					}
					index++;
					expVal *= 2;
				} while (index < 16);
				return bestIndex.ToString();
			}
			return "127";
		}

		/// <summary>
		/// Maps one XML leaf path back to a dotted object name and stores its value. It drops a
		/// leading device element, routes file_info proxy records into ProxyData, folds a wrapper
		/// group and index attribute back into a trailing index, and records proxy membership. It
		/// then tries TrySetting, then the interval translations, and as a last resort stores the
		/// raw string as read-only.
		/// </summary>
		private void ImportValue(ObjectMetadata metadata, ProxyData proxy, SnmpSet settings, Key key, string value)
		{
			// Strips the 9-character "xsetting_" prefix that the Key constructor added.
			List<string> path = key.ToString().Split('.').Select(x => x.StartsWith("xsetting_") ? x.Substring(9) : x).ToList();

			int matchIdx = -1;
			int matchVal = 0;

			int subDevice = 0;
			int subDeviceIdx = 0;

			// remove the leading device if present
			if (key.First().name == "device"
				&& key.First().HasAttribute("index")
				&& int.TryParse(key.First().attributes["index"], out subDeviceIdx))
			{
				subDevice = 1;
			}

			// tune
			if (key.First().name == "file_info")
			{
				if (key.Count > 3 && key[1].name == "proxy_sets" && key[2].HasAttribute("index") && proxy != null)
				{
					int proxIdx;
					if (int.TryParse(key[2].attributes["index"], out proxIdx) && proxIdx >= 0)
					{
						// The file counts proxy sets from 1, while the proxy_set attributes on
						// settings count from 0.
						proxIdx--;
						var prox = proxy.getSet(proxIdx);
						switch (key.Last().name)
						{
							case "auth":
								prox.auth = Helpers.ParseHexString(value);
								break;
							case "check":
								prox.check = Helpers.ParseHexString(value);
								break;
							case "count":
								int.TryParse(value, out prox.count);
								break;
							case "user":
								prox.user = value;
								break;
						}
					}
				}
				return;
			}

			// Only the first indexed segment after any device element is used.
			for (int i = subDevice; i < key.Count; i++)
			{
				if ((key[i].attributes != null) && key[i].HasAttribute("index")
					&& int.TryParse(key[i].attributes["index"], out matchVal))
				{
					matchIdx = i;
					break;
				}
			}
			// Drops the wrapper group before the indexed segment and appends the index;
			// ptp.ports.port[index=2].enable becomes ptp.port.enable.2, reversing the rewrite in
			// Write.
			if (matchIdx != -1)
			{
				path.RemoveAt(matchIdx - 1);
				path.Add(matchVal.ToString());
			}
			path.RemoveRange(0, subDevice);

			ObjectName nextTest = (ObjectName)string.Join(".", path);
			nextTest.SubDeviceIndex = subDeviceIdx;

			// check for proxy stuff that follows it
			int proxySetIdx, proxyOrder;
			// Places this object at its recorded position in its proxy set so ProxyData.pack can
			// rehash the set in the original order.
			if (proxy != null
				&& key.Last().HasAttribute("proxy_set")
				&& key.Last().HasAttribute("proxy_order")
				&& int.TryParse(key.Last().attributes["proxy_set"], out proxySetIdx)
				&& int.TryParse(key.Last().attributes["proxy_order"], out proxyOrder)
				)
			{
				proxy.getSet(proxySetIdx).addObject(nextTest.Full, proxyOrder);
			}

			if (TrySetting(key, metadata, settings, nextTest, value))
				return;

			// lets see if we have any fancy translations to apply
			switch (nextTest.NameOnly)
			{
				case "ntp.multicast.log_interval":
					value = convert_log_value(value);
					if (TrySetting(key, metadata, settings, new ObjectName(nextTest, "ntp.multicast.interval"), value))
						return;
					break;
				case "ntp.broadcast.log_interval":
					value = convert_log_value(value);
					if (TrySetting(key, metadata, settings, new ObjectName(nextTest, "ntp.broadcast.interval"), value))
						return;
					break;
				case "ntp.multicast.interval":
					value = convert_raw_value(value);
					if (TrySetting(key, metadata, settings, new ObjectName(nextTest, "ntp.multicast.log_interval"), value))
						return;
					break;
				case "ntp.broadcast.interval":
					value = convert_raw_value(value);
					if (TrySetting(key, metadata, settings, new ObjectName(nextTest, "ntp.broadcast.log_interval"), value))
						return;
					break;
			}

			// No type is known here, so the value is kept as a read-only string.
			settings.Set(nextTest.Full, (object)value);
			settings.SetAccess(nextTest.Full, SnmpElement.AccessType.ReadOnly);
		}

		/// <summary>
		/// Reads XML into settings; with recursive set it keeps the current proxyData, so proxy
		/// records found inside encrypted blocks add to those from the outer document. Returns
		/// BAD_DATA for a wrong root or version, BAD_XML for malformed XML, and NEED_KEY or BAD_KEY
		/// for encrypted blocks.
		/// </summary>
		public ReadResult Read(ObjectMetadata metadata, SnmpSet settings, Stream input, bool recursive = false)
		{
			XmlReader xreader;
			try
			{
				xreader = XmlReader.Create(input);
			}
			catch (ArgumentException) //destination is null

			{
				return ReadResult.ERROR;
			}

			Dictionary<string, string> attributes = null;
			var readKey = new Key();
			if (!recursive || proxyData == null)
				proxyData = new ProxyData();

			UInt32 version = 0;

			try
			{
				while (xreader.Read())
				{
					switch (xreader.NodeType)
					{
						case XmlNodeType.Element:
							attributes = null;
							if (xreader.HasAttributes)
							{
								attributes = new Dictionary<string, string>();
								while (xreader.MoveToNextAttribute())
								{
									attributes.Add(xreader.Name, xreader.Value);
								}
								xreader.MoveToElement();
							}

							// The root element is checked here but never pushed onto readKey, so
							// paths start below ClockConfig.
							if (xreader.Depth == 0)
							{
								if (xreader.Name != "ClockConfig" || attributes == null || !attributes.ContainsKey("version"))
									return ReadResult.BAD_DATA;
								try
								{
									// Packs each dotted part into one byte, big-endian; a part
									// above 255 makes Convert.ToByte throw and the file is
									// rejected.
									foreach (byte b in attributes["version"].Split('.').Select(x => Convert.ToByte(x)))
									{
										version <<= 8;
										version |= b;
									}
								}
								catch
								{
									return ReadResult.BAD_DATA;
								}

								// fill rest of version out from the rightmost bytes
								version <<= 8 * (3 - attributes["version"].Count(x => x == '.'));

								// For "1.0" the packing gives 0x0100, and shifting by 8 × (3 − 1)
								// gives 0x01000000, which is accepted; "0.9" gives 0x00090000 and
								// is rejected.
								if (version >= 0x01000000)
									break;
								else
									return ReadResult.BAD_DATA;
							}
							// Marks the parent as having content, so its end tag is not imported
							// as an empty value.
							if (readKey.Count > 0)
								readKey.Last().count += 1;

							readKey.Add(new KeySeg(xreader.Name, attributes));
							// A self-closing element produces no EndElement node, so it is
							// imported as empty and popped at once.
							if (xreader.IsEmptyElement)
							{
								ImportValue(metadata, proxyData, settings, readKey, "");
								readKey.RemoveAt(readKey.Count - 1);
							}
							break;
						case XmlNodeType.Text:
							// attributes still belongs to the most recently opened element, which
							// is the one holding this text.
							if (attributes != null && attributes.ContainsKey("encrypted"))
							{
								if (encryptionKey != null)
								{
									var inBuff = Convert.FromBase64CharArray(xreader.Value.ToArray(), 0, xreader.Value.Length);
									MemoryStream instream = new MemoryStream(Decrypt(inBuff, inBuff.Length, encryptionKey));
									// The decrypted text is a complete ClockConfig document
									// holding full paths from the root, so it is parsed from the
									// start with a fresh key path; any failure is reported as
									// BAD_KEY.
									var ret = Read(metadata, settings, instream, true);
									if (ret != ReadResult.OK)
									{
										return ReadResult.BAD_KEY;
									}
								}
								else if (!skipEncrypted)
								{
									return ReadResult.NEED_KEY;
								}
							}
							else
							{
								// Whitespace-only indentation arrives as Whitespace nodes rather
								// than Text, so only real values reach here.
								ImportValue(metadata, proxyData, settings, readKey, xreader.Value.Trim());
							}
							readKey.Last().count += 1;
							break;
						case XmlNodeType.EndElement:
							if (readKey.Count > 0)
							{
								// An element with neither text nor children is imported with an
								// empty value.
								if (readKey.Last().count == 0)
								{
									ImportValue(metadata, proxyData, settings, readKey, "");
								}
								readKey.RemoveAt(readKey.Count - 1);
							}
							break;
					}
				}
			}
			catch (XmlException)
			{
				return ReadResult.BAD_XML;
			}
			return ReadResult.OK;
		}

		// stolen from net settings
		public static byte[] Decrypt(byte[] input, int length, byte[] key)
		{
			// Reverses Encrypt: the last 16 bytes are the IV, and the rest is decrypted in whole
			// blocks, then cut to the ciphertext length. Reading whole blocks pulls some IV bytes
			// in as the tail of the last block, but in CFB each plaintext byte depends only on its
			// own ciphertext byte and the previous block. Those extra bytes therefore only affect
			// output that is cut away: 36 bytes give 20 of data, two 16-byte blocks are read, and
			// 20 bytes are kept.
			byte[] result;
			int blocks;
			using (RijndaelManaged rijndael = new RijndaelManaged())
			{
				rijndael.Mode = CipherMode.CFB;
				rijndael.Padding = PaddingMode.None;
				rijndael.BlockSize = 128;
				rijndael.KeySize = 128;
				rijndael.FeedbackSize = 128;
				rijndael.Key = key;

				// need to grab IV out of buffer, first
				Byte[] iv = new Byte[rijndael.BlockSize / 8];
				Array.Copy(input, length - iv.Length, iv, 0, iv.Length);
				rijndael.IV = iv;
				length = length - iv.Length;

				using (ICryptoTransform decryptor = rijndael.CreateDecryptor(rijndael.Key, rijndael.IV))
				{
					blocks = (length + (decryptor.InputBlockSize - 1)) / decryptor.InputBlockSize;
					result = new byte[blocks * decryptor.OutputBlockSize];
					using (CryptoStream srDecrypt = new CryptoStream(new MemoryStream(input), decryptor, CryptoStreamMode.Read))
					{
						srDecrypt.Read(result, 0, blocks * decryptor.InputBlockSize);
						Array.Resize(ref result, length);
					}
				}
			}
			return result;
		}

		// stolen from net settings
		// output has the IV appended
		public static byte[] Encrypt(byte[] input, long length, byte[] key)
		{
			// Encrypts with Rijndael in CFB mode with 128-bit blocks, key and feedback, using a
			// random IV and no padding. The output is the ciphertext cut to the input length,
			// followed by the 16-byte IV, so it is always 16 bytes longer than the input.
			byte[] output = null;
			using (RijndaelManaged rijndael = new RijndaelManaged())
			{
				rijndael.Mode = CipherMode.CFB;
				rijndael.Padding = PaddingMode.None;
				rijndael.BlockSize = 128;
				rijndael.KeySize = 128;
				rijndael.FeedbackSize = 128;
				rijndael.Key = key;

				// we need to generate IV here and save it
				rijndael.GenerateIV();

				using (ICryptoTransform encryptor = rijndael.CreateEncryptor(rijndael.Key, rijndael.IV))
				{
					// Rounds up to whole blocks; 20 bytes give 2 blocks.
					int fullBlocks = (int)((length + (encryptor.InputBlockSize - 1)) / encryptor.InputBlockSize); ;

					MemoryStream encStream;
					using (CryptoStream srEncrypt = new CryptoStream(encStream = new MemoryStream(), encryptor, CryptoStreamMode.Write))
					{
						for (int i = 0; i < fullBlocks; i++)
						{
							// Full blocks are written straight from the input, and a short final
							// block is filled out with 0xFF bytes that are encrypted and then cut
							// off.
							if (length >= (i + 1) * encryptor.InputBlockSize)
							{
								srEncrypt.Write(input, i * encryptor.InputBlockSize, encryptor.InputBlockSize);
							}
							else
							{
								// write out a block with a bunch of FF in it
								byte[] lastBlock = new byte[encryptor.InputBlockSize];
								for (int j = 0; j < encryptor.InputBlockSize; j++)
								{
									lastBlock[j] = 0xFF;
								}
								Array.Copy(input, i * encryptor.InputBlockSize, lastBlock, 0, length - i * encryptor.InputBlockSize);
								srEncrypt.Write(lastBlock, 0, encryptor.InputBlockSize);
							}
						}
						output = encStream.ToArray();
					}
					// Drops the ciphertext of the filler bytes and appends the IV where Decrypt
					// expects it.
					Array.Resize(ref output, (int)length + rijndael.IV.Length);
					Array.Copy(rijndael.IV, 0, output, length, rijndael.IV.Length);
				}
			}
			return output;
		}

		// tell if a setting targets a specific model
		public static int TargetMatch(string key, string value, ClockConnectionInfo targetInfo)
		{
			// Rates a targeting setting against the connected clock: -1 when the key is not a
			// targeting key or there is no target info, 0 when the clock is not targeted, 1 when
			// it is targeted in general, and 2 when it matches exactly. system.model returns 0 on
			// a mismatch and 1 on a match; a blank target.serial or target.unitname returns 1, an
			// equal value returns 2, and a different one returns 0.
			if (targetInfo == null)
				return -1;

			switch (key)
			{
				case "system.model":
					if (!ClockConnectionInfo.ModelFromString(value).Equals(ClockConnectionInfo.ModelFromString(targetInfo.Model)))
						return 0;
					break;
				case "target.model":
					if (string.IsNullOrWhiteSpace(value))
						return 1;
					else if (!ClockConnectionInfo.ModelFromString(value).Equals(ClockConnectionInfo.ModelFromString(targetInfo.Model)))
						return 1;
					return 0;
				case "target.serial":
					if (string.IsNullOrWhiteSpace(value))
						return 1;
					else if (ClockConnectionInfo.CompareSerial(value, targetInfo.ClockSerial) == 0)
						return 2;
					return 0;
				case "target.unitname":
					if (string.IsNullOrWhiteSpace(value))
						return 1;
					else if (value == targetInfo.Name)
						return 2;
					return 0;
				default:
					return -1;
			}
			return 1;
		}

		// read a file to a config set
		public static string[] NonTargetSettings = { "ipv4.address", "ipv4.address_mode", "ipv4.dhcp_enable", "ipv4.mask", "ipv4.router", "ipv4.link_local_only", "net.hostname", "system.unitname" };

		/// <summary>
		/// Parses "name = value" lines, where quotes toggle string mode, a backslash takes the next
		/// character literally, and a newline or the end of the stream ends an entry. A leading "*"
		/// marks a Base64 encrypted value, and a leading "[serial]" limits the line to that clock.
		/// Targeting lines set state for every later line and are not stored. NonTargetSettings are
		/// skipped when there are several targets unless the file matched this clock exactly.
		/// </summary>
		public static ReadResult ReadAVP(ObjectMetadata metadata, string password, ClockConnectionInfo targetInfo, int targetCount, SnmpSet settings, Stream source)
		{
			StreamReader reader = new StreamReader(source, Encoding.UTF8);
			bool inEscape = false;
			// Until the first character that is not a space or tab, nothing is added, so leading
			// blanks are skipped.
			bool inLineComment = true;
			int commentIdx = 0;
			bool inStr = false;
			string nextName = null;
			string nextVal = null;
			byte[] enckey = null;
			var action = new StringBuilder();
			bool isTarget = true;
			bool exactTarget = false;

			// Same key derivation as EncryptionPassword, so values written by WriteAVP with the
			// same password decrypt here.
			if (password != null)
			{
				SHA1 hash = SHA1.Create();
				byte[] val = Encoding.UTF8.GetBytes(password);
				hash.TransformFinalBlock(val, 0, val.Length);
				enckey = hash.Hash;
				Array.Resize(ref enckey, 16);
			}

			int c = 0;
			while (c != -1)
			{
				// fast read, since we can read in anything that's ascii
				c = reader.Read();

				// handle escapes
				if (!inEscape && c == '"')
				{
					inStr = !inStr;
					continue;
				}
				if (!inEscape && c == '\\')
				{
					inEscape = true;
					continue;
				}

				// Only the first unquoted "=" splits name from value; later ones stay in the
				// value.
				if (!inEscape && !inStr && nextName == null && c == '=')
				{
					nextName = action.ToString().Trim();
					inLineComment = true;
					commentIdx = 0;
					action.Clear();
					continue;
				}

				// hit a command terminator (or the end of the file)
				if (!inEscape && !inStr && (c == '\n' || c == '\r' || c == -1))
				{
					// result is not escaped, and is not a string

					nextVal = action.ToString().Substring(0, commentIdx);

					// commentIdx marks the end of the last character that is not a blank, so
					// trailing spaces are cut: for a value of "a b" in quotes followed by spaces,
					// the quotes are never added and the kept value is a b. A line with no "="
					// leaves nextName null and is ignored.
					if (!string.IsNullOrWhiteSpace(nextName) && nextVal != null)
					{
						bool found = false, encrypted = false;
						string targetSerial = null;

						if (nextName.First() == '*')
						{
							encrypted = true;
							nextName = nextName.Substring(1);
						}

						if (nextName.First() == '[')
						{
							var sp = nextName.Split(']');
							targetSerial = sp.First().Substring(1);
							nextName = string.Join("", sp, 1, sp.Length - 1);
						}

						ObjectName aName = new ObjectName(nextName);
						SnmpElement.Base newType = SnmpElement.Base.Null;
						SnmpElement.AccessType newAccess = SnmpElement.AccessType.None;
						uint newTag = 0;
						bool changed = false;

						// A line is only applied if its type is known from an existing entry or
						// from metadata; metadata overrides the existing entry.
						if (settings.ContainsKey(aName.Full))
						{
							newType = settings[aName.Full].BaseType;
							newTag = settings[aName.Full].Tag;
							newAccess = settings[aName.Full].Access;
							changed = true;
						}

						ObjectInfo objInfo;
						if (metadata != null && metadata.TryGetValue(aName, out objInfo))
						{
							newType = objInfo.BaseType;
							newAccess = objInfo.GetAccess(aName.SubDeviceIndex);
							if (objInfo.Ordering != 0)
								newTag = objInfo.Ordering;
							changed = true;
						}

						// A value that fails to decode or decrypt is dropped, but a missing
						// password ends the whole read with NEED_KEY.
						if (encrypted)
						{
							if (password == null)
								return ReadResult.NEED_KEY;
							// decrypt the setting here
							byte[] encData = null;
							try
							{
								encData = Convert.FromBase64CharArray(nextVal.ToArray(), 0, nextVal.Length);
								encData = Decrypt(encData, encData.Length, enckey);
								nextVal = Encoding.UTF8.GetString(encData);
							}
							catch (Exception)
							{
								changed = false;
								found = false;
							}
						}

						// do nextname magic
						if (targetSerial != null)
						{
							// A serial-prefixed line is applied only on the clock with that
							// serial, and then whatever the current target state is.
							if (changed && targetInfo != null && ClockConnectionInfo.CompareSerial(targetInfo.ClockSerial, targetSerial) == 0)
								found = true;
						}
						else
						{
							int mt = TargetMatch(aName.Full, nextVal, targetInfo);
							if (mt != -1)
							{
								isTarget = (mt != 0);
								exactTarget = (mt == 2);
								changed = false;
							}
						}
						// With several targets, network identity settings are kept only when this
						// clock was matched exactly or by serial.
						if (targetCount > 1
							 && !(exactTarget | found)
							 && NonTargetSettings.Contains(aName.NameOnly))
						{
							changed = false;
						}

						// Operator precedence makes this (changed & isTarget) | found.
						if (changed & isTarget | found)
						{
							settings.Set(aName.Full, nextVal, newType);
							settings.SetAccess(aName.Full, newAccess, newTag);
						}
					}

					nextName = null;
					nextVal = null;
					inLineComment = true;
					commentIdx = 0;
					action.Clear();
					continue;
				}

				inEscape = false;

				// Inside quotes, blanks count as content, so they survive the trailing-blank cut.
				if (inStr || (c != ' ' && c != '\t'))
				{
					commentIdx = action.Length + 1;
					inLineComment = false;
				}
				if (!inLineComment)
					action.Append((char)c);
			}
			return ReadResult.OK;
		}

		/// <summary>
		/// Writes one "name = value" line per setting: encrypted values get a "*" prefix and
		/// unquoted Base64, strings are quoted with quotes and backslashes escaped, and other types
		/// are written as their string form. This matches what ReadAVP parses. The writer is
		/// flushed but not disposed, so destination stays open.
		/// </summary>
		public static bool WriteAVP(ObjectMetadata metadata, IEnumerable<KeyValuePair<string, SnmpElement>> settings, List<string> encryptValues, string encryptPassword, Stream destination)
		{
			StreamWriter writer = new StreamWriter(destination, Encoding.UTF8);
			byte[] enckey = null;

			if (encryptPassword != null)
			{
				SHA1 hash = SHA1.Create();
				byte[] val = Encoding.UTF8.GetBytes(encryptPassword);
				hash.TransformFinalBlock(val, 0, val.Length);
				enckey = hash.Hash;
				Array.Resize(ref enckey, 16);
			}

			foreach (var setting in settings)
			{
				ObjectName aName = new ObjectName(setting.Key);

				bool encrypted = (encryptPassword != null && encryptValues != null && encryptValues.Contains(setting.Key));

				if (encrypted)
					writer.Write("*");

				writer.Write(aName.Full);
				writer.Write(" = ");

				string val = setting.Value.String;
				string outVal = val;

				if (encrypted)
				{
					// encrypt the segment
					byte[] st = Encoding.UTF8.GetBytes(val);
					// Encrypt adds the 16-byte IV after the ciphertext, so a 4-byte value becomes
					// 20 bytes and 28 Base64 characters.
					st = Encrypt(st, st.Length, enckey);

					long sz = (long)(st.Length * 4.0 / 3.0);
					if (sz % 4 != 0)
						sz += 4 - sz % 4;
					var encBuff = new char[sz];
					Convert.ToBase64CharArray(st, 0, st.Length, encBuff, 0);

					outVal = new string(encBuff);
				}
				else if (setting.Value.BaseType == SnmpElement.Base.String)
				{
					StringBuilder escaped = new StringBuilder();
					escaped.Append('"');
					foreach (char ch in val)
					{
						if (ch == '"' || ch == '\\')
							escaped.Append('\\');
						escaped.Append(ch);
					}
					escaped.Append('"');
					outVal = escaped.ToString();
				}
				writer.WriteLine(outVal);
			}

			writer.Flush();

			return true;
		}

		// read a csv file into a set
		public static bool ReadCSV(ObjectMetadata metadata, ClockConnectionInfo targetInfo, int targetCount, SnmpSet settings, Stream source, bool idOnly = false)
		{
			// Scans lines until one starts with "OBJECTS:" and stores the rest as read-only
			// system.config_target; at the end of the stream ReadLine returns null, Trim throws,
			// and the method returns false. The rest is records of comma-separated fields, each
			// "field:value" or a bare value taken as "key", with a newline ending the record.
			StreamReader reader = new StreamReader(source, Encoding.UTF8);
			string metaName = null;

			bool foundHeader = false;
			try
			{
				while (!foundHeader)
				{
					string metaStr = reader.ReadLine().Trim();
					if (metaStr.Length > 0 && metaStr.StartsWith("OBJECTS:"))
					{
						metaName = metaStr.Substring(8).Trim();
						settings.Set("system.config_target", metaName);
						settings.SetAccess("system.config_target", SnmpElement.AccessType.ReadOnly);
						foundHeader = true;
					}
				}
			}
			catch
			{
				return false;
			}

			if (!foundHeader)
				return false;

			if (settings.Count == 0)
			{
				// always read in the whole file
				idOnly = false;
			}

			bool inEscape = false;
			bool inStr = false;
			bool isTarget = true;
			bool exactTarget = false;
			string keyName = null;
			string keyValue = null;

			var action = new StringBuilder();
			var nameValues = new Dictionary<string, string>();

			int c = 0;
			while (c != -1)
			{
				c = reader.Read();

				// handle escapes
				if (!inEscape && c == '"')
				{
					inStr = !inStr;
					continue;
				}
				if (!inEscape && c == '\\')
				{
					inEscape = true;
					continue;
				}

				// Every unquoted colon starts a new field name, so a value containing a colon has
				// to be quoted.
				if (!inEscape && !inStr && c == ':')
				{
					keyName = action.ToString();
					action.Clear();
					continue;
				}

				// hit a command terminator (or the end of the file)
				if (!inEscape && !inStr && (c == ',' || c == '\n' || c == '\r' || c == -1))
				{
					keyValue = action.ToString();

					if (keyName != null || keyValue != null)
					{
						if (keyName == null)
							nameValues.Add("key", keyValue);
						else
							nameValues.Add(keyName, keyValue);
					}

					if (c != ',')
					{
						// A record needs at least key and va; others, including blank lines, are
						// dropped when the next record starts.
						if (nameValues.ContainsKey("key") && nameValues.ContainsKey("va"))
						{
							ObjectName nextKey = (ObjectName)nameValues["key"];
							var nextType = SnmpElement.Base.Null;
							var nextAccess = SnmpElement.AccessType.None;
							uint nextTag = 0;
							bool found = true;

							// tag = ID in CSV
							if (settings.ContainsKey(nextKey.Full))
							{
								nextType = settings[nextKey.Full].BaseType;
								nextTag = settings[nextKey.Full].Tag;
								nextAccess = settings[nextKey.Full].Access;
							}

							// lets see if we replace with metadata if we have it
							ObjectInfo objInfo;
							if (metadata != null && metadata.TryGetValue(nextKey, out objInfo))
							{
								nextType = objInfo.BaseType;
								nextAccess = objInfo.GetAccess(nextKey.SubDeviceIndex);
								if (objInfo.Ordering != 0)
									nextTag = objInfo.Ordering;
							}

							// Only the part before "(" counts, so "STR(64)" reads as STR; unknown
							// codes keep the type from settings or metadata.
							if (nameValues.ContainsKey("ty"))
							{
								// get the object type
								switch (nameValues["ty"].Split('(').First().ToUpper())
								{
									case "BIN":
										nextType = SnmpElement.Base.Binary;
										break;
									case "BOL":  // BOOLEAN not specced
										nextType = SnmpElement.Base.Boolean;
										break;
									case "FLT":  // floating point (decimal) not specced
										nextType = SnmpElement.Base.Decimal;
										break;
									case "I32":
										nextType = SnmpElement.Base.Integer;
										break;
									case "I64":
										nextType = SnmpElement.Base.Integer64;
										break;
									case "IPV4": // IPV4 not specced
										nextType = SnmpElement.Base.IPAddress;
										break;
									case "OID":  // object ID not specced
										nextType = SnmpElement.Base.OID;
										break;
									case "STR":  // returned as STR(nnnnn), where nn is extra space (ignored)
										nextType = SnmpElement.Base.String;
										break;
									case "U32":
										nextType = SnmpElement.Base.Unsigned;
										break;
									case "U64":
										nextType = SnmpElement.Base.Unsigned64;
										break;
								}
							}
							if (nameValues.ContainsKey("ac"))
							{
								// access type
								switch (nameValues["ac"].ToUpper())
								{
									case "RW":
										nextAccess = SnmpElement.AccessType.ReadWrite;
										break;
									case "RO":
										nextAccess = SnmpElement.AccessType.ReadOnly;
										break;
									case "NO":
										nextAccess = SnmpElement.AccessType.None;
										break;
								}
							}
							UInt32 newTag;
							// An id of 0 or one that does not parse keeps the tag from settings or
							// metadata.
							if (nameValues.ContainsKey("id") && UInt32.TryParse(nameValues["id"].Trim(), out newTag))
							{
								if (newTag > 0)
									nextTag = newTag;
							}

							// do nextname magic
							int mt = TargetMatch(nextKey.Full, keyValue, targetInfo);
							if (mt != -1)
							{
								isTarget = (mt != 0);
								exactTarget = (mt == 2);
								found = false;
							}
							if (targetCount > 1
								 && !exactTarget
								 && NonTargetSettings.Contains(nextKey.NameOnly))
							{
								found = false;
							}

							if (found & isTarget)
							{
								settings.Set(nextKey.Full, nameValues["va"], nextType);
								settings.SetAccess(nextKey.Full, nextAccess, nextTag);
							}

							// Ends early once every entry already in settings has a value, so a
							// caller can pre-fill the wanted names and stop reading as soon as
							// they are all found.
							if (idOnly)
							{
								// do an early return, if we're looking for explicit tags
								// parsing should be faster
								if (settings.Count((x) => x.Value != null && x.Value.IsSet()) == settings.Count)
								{
									return true;
								}
							}
						}
						nameValues = new Dictionary<string, string>();
					}

					keyName = null;
					keyValue = null;
					action.Clear();
					continue;
				}
				inEscape = false;
				action.Append((char)c);
			}

			return true;
		}

		// write a set into a csv file
		public static bool WriteCSV(ObjectMetadata metadata, SnmpSet settings, Stream destination)
		{
			// Writes an OBJECTS header from snmp.sysDescr (or "UNKNOWN[0.00]"), a blank line, then
			// one record per setting in the form name,id:tag,ac:access,ty:type,va:value, with va
			// last so ReadCSV sees it as the final field. The id is the element's tag, else the
			// metadata Ordering, else 0. A base type outside the switch leaves "ty:" empty, and
			// string values are quoted and escaped as in WriteAVP.
			StreamWriter writer = new StreamWriter(destination, Encoding.UTF8);
			try
			{
				if (settings.ContainsKey("snmp.sysDescr"))
					writer.WriteLine("OBJECTS: {0}", settings["snmp.sysDescr"].String);
				else
					writer.WriteLine("OBJECTS: UNKNOWN[0.00]");

				writer.WriteLine();
			}
			catch
			{
				return false;
			}

			foreach (var element in settings)
			{
				ObjectName aName = new ObjectName(element.Key);
				writer.Write(aName.Full);
				writer.Write(",id:");

				// write the tag value, if set, metadata if we know it
				// id: in metadata is actually Ordering though
				ObjectInfo outInfo;
				if (element.Value.Tag != 0)
				{
					writer.Write(element.Value.Tag.ToString());
				}
				else if (metadata != null && (metadata.TryGetValue(aName, out outInfo)))
				{
					writer.Write(outInfo.Ordering);
				}
				else
				{
					writer.Write("0");
				}

				// write the access out
				writer.Write(",ac:");
				if (element.Value.Access == SnmpElement.AccessType.ReadOnly)
					writer.Write("RO");
				else  if (element.Value.Access == SnmpElement.AccessType.ReadWrite)
					writer.Write("RW");
				else
					writer.Write("NO");

				writer.Write(",ty:");
				switch (element.Value.BaseType)
				{
					case SnmpElement.Base.Binary:
						writer.Write("BIN");
						break;
					case SnmpElement.Base.Boolean:
						writer.Write("BOL");
						break;
					case SnmpElement.Base.Decimal:
						writer.Write("FLT");
						break;
					case SnmpElement.Base.Integer:
						writer.Write("I32");
						break;
					case SnmpElement.Base.Integer64:
						writer.Write("I64");
						break;
					case SnmpElement.Base.IPAddress:
						writer.Write("IPV4");
						break;
					case SnmpElement.Base.OID:
						writer.Write("OID");
						break;
					case SnmpElement.Base.String:
						writer.Write("STR");
						break;
					case SnmpElement.Base.Unsigned:
						writer.Write("U32");
						break;
					case SnmpElement.Base.Unsigned64:
						writer.Write("U64");
						break;
				}

				// write out the value string. replace escapes for string types

				writer.Write(",va:");

				string val = element.Value.String;
				string outVal = val;

				if (element.Value.BaseType == SnmpElement.Base.String)
				{
					StringBuilder escaped = new StringBuilder();
					escaped.Append('"');
					foreach (char ch in val)
					{
						if (ch == '"' || ch == '\\')
							escaped.Append('\\');
						escaped.Append(ch);
					}
					escaped.Append('"');
					outVal = escaped.ToString();
				}
				writer.WriteLine(outVal);
			}

			writer.Flush();

			return true;
		}
	}
}
