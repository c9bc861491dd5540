using System;
using System.Collections.Generic;
using System.Linq;

using Solrenor.Comms;

namespace Solrenor.Config
{
    /// <summary>
    /// An instructions for obtaining a human readable representation of a property.
    /// Full name associated with a namePattern_ is populated in item.Name
    /// Human readable value in item.Value
    /// Processed list containing the property used to derived the result in item.Processed
    /// </summary>
    internal class ConfigObjectSlaveAccessFormatter : ConfigObjectFormatter
    {
        public ConfigObjectSlaveAccessFormatter(string nameFormat)
            : base(nameFormat, null, null)
        {
        }

        /// <summary>
        /// Obtain a human readable description of key's value.
        /// </summary>
        /// <param name="data">Data object</param> 
        /// <param name="key">Property/object name to describe</param>
        /// <returns>A human readable form of the property/object key/value pair</returns>
        public override string describe(ObjectMetadata translation, Snmp.SnmpSet data, string key, PrintItem item)
        {
            item.Valid = false;
            item.Processed = new string[] { key };

            // Port count is the larger of the serial_number and mac_address entry counts, matched
            // by name without index. With neither present, eps is 0 and nothing is decoded.
            int sc = data.Count(x => new ObjectName(x.Key).NameOnly == "system.serial_number");
            int mc = data.Count(x => new ObjectName(x.Key).NameOnly == "system.mac_address");
            int eps = Math.Max(sc, mc);
            List<string> res = new List<string>();

            Snmp.SnmpElement k;
            if (eps > 0 && data.TryGetValueNP(key, out k))
            {
                item.Valid = true;
                UInt32 v = k.UInt32;
                for (int i = 0; i < eps; i++)
                {
                    // Each port owns a 2-bit field at bits 2i..2i+1. For example, v = 0x9 (binary
                    // 1001) gives port 0 the value 1 (ro) and port 1 the value 2 (rw). The value 3
                    // also prints as rw.
                    UInt32 av = (v >> (i << 1)) & 3;
                    string port = EthernetPorts.Name(i);
                    switch (av)
                    {
                        case 0: res.Add(string.Format("{0}(na)", port)); break;
                        case 1: res.Add(string.Format("{0}(ro)", port)); break;
                        default: res.Add(string.Format("{0}(rw)", port)); break;
                    }
                }
                return item.Value = string.Join(", ", res);
            }

            // If there are no ports or the key is absent, Valid stays false and the value is
            // empty.
            return item.Value = "";
        }
    }
}
