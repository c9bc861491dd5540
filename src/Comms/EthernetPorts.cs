/*
 * Maps Ethernet port indexes 0 to 5 to display names, each through F.S with a key and default
 * label, and any other index to "net" plus the number. Two EventArgs types carry debug messages
 * and SNMP notification payloads.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Comms
{
	internal class EthernetPorts
	{
		static ResHelpers.ResHelper F = new ResHelpers.ResHelper("[find]SharedControls",true);
		public static string Name(int idx)
		{
			switch (idx)
			{
				case 0: return F.S("network_port.name[0]", "ADMIN/ETH1");
				case 1: return F.S("network_port.name[1]", "ETH2");
				case 2: return F.S("network_port.name[2]", "ETH3");
				case 3: return F.S("network_port.name[3]", "ETH4");
				case 4: return F.S("network_port.name[4]", "ETH5");
				case 5: return F.S("network_port.name[5]", "ETH6");
				// Out-of-range indexes get a generated label, for example 7 gives "net7".
				default: return string.Format("net{0}", idx);
			}
		}

	}


	internal class CommsDebugEventArgs : EventArgs
	{
		public string Msg {get; set;}
		public CommsDebugLevel Level{get; set;}

	}
    internal class NotificationEventArgs : EventArgs
    {
        public uint requestId;
        public Snmp.SnmpSet values;

        public NotificationEventArgs(uint requestId, Snmp.SnmpSet values)
        {
        	this.requestId = requestId;
        	this.values = values;
        }
    }
}
