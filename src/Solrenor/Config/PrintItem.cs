/*
 * Holds one named entry to print: its text value, an optional formatter and flags for validity,
 * uninitialised state, skipping and group headings.
 */
using Solrenor.Sharepoint;

namespace Solrenor.Config {
	internal class PrintItem {
		public string Name {
			get;
			set;
		}

		public ConfigObjectFormatter Formatter {
			get;
			set;
		}
		public string Value {
			get;
			set;
		}

		public bool Valid {
			get;
			set;
		}
		
		public bool Uninitialised {
			get;
			set;
		}

		public bool Ignore {
			get;
			set;
		}
		
		public bool GroupHeader {
			get;
			set;
		}
		
		public string[] Processed {
			get;
			set;
		}

		public int SubDevice {
			get;
			set;
		}


		internal  PrintItem() {
			Value = "";
			Valid = true;
			Ignore = false;
			Processed = null;
			Name = null;
			Uninitialised = false;
			SubDevice = 0;
		}

		internal  PrintItem(string name, string value) {
			// An empty value marks the entry as a group header, for example new
			// PrintItem("Network", "").
			GroupHeader = value == "";
			Value = value;
			Name = name;
			Valid = true;
			Ignore = false;
			Processed = null;
			Uninitialised = false;
			SubDevice = 0;
		}
		
		/// <summary>
		/// Copies every field from value under a new name, so value must not be null.
		/// </summary>
		internal  PrintItem(string name, PrintItem value) {
			Name = name;
			Formatter = value.Formatter;
			Value = value.Value;
			Valid = value.Valid;
			Uninitialised = value.Uninitialised;
			Ignore = value.Ignore;
			GroupHeader = value.GroupHeader;
			// Only the array reference is copied, so both entries share the same Processed
			// elements.
			Processed = value.Processed;
			SubDevice = value.SubDevice;
		}
	}
}
