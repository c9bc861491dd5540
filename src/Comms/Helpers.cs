using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Comms
{
    class Helpers
    {
        /// <summary>
        /// Parses hex text into bytes. ':', '-', ' ', ',', CR and LF separate groups, so "1A:2"
        /// gives 0x1A, 0x02, and an empty string gives an empty array.
        /// </summary>
        public static byte[] ParseHexString(string str)
        {
            byte val = 0, nibbleCount = 0;
            List<byte> output = new List<byte>();

            foreach (char c in str)
            {
                val <<= 4;
                if (c >= '0' && c <= '9') { val |= (byte)(c - '0'); } // Decimal number
                else if (c >= 'a' && c <= 'f') { val |= (byte)(c - 'a' + 10); } // Lowercase hex
                else if (c >= 'A' && c <= 'F') { val |= (byte)(c - 'A' + 10); } // Uppercase hex
                // Any other non-separator character counts as a nibble even when it is not a hex
                // digit; such a character contributes zero.
                if (c != ':' && c != '-' && c != ' ' && c != ',' && c != '\n' && c != '\r')
                {
                    if ((++nibbleCount) != 2) { continue; }
                }
                else { val >>= 4; } // A separator is no digit: undo its shift
                // A separator after a single digit emits that digit as a whole byte. With nothing
                // pending it emits nothing, so repeated separators add no bytes.
                if (nibbleCount > 0) { output.Add(val); }
                val = 0;
                nibbleCount = 0;
            }
            // An odd trailing digit becomes its own byte, so "ABC" gives 0xAB, 0x0C.
            if (nibbleCount > 0) output.Add(val);

            return output.ToArray();
        }
        // Parses strings of the form address:port for an IP Address
        // The lookup parameter indicates whether an address should be resolved via DNS
        public static IPAddress StringToIP(string address, bool lookup)
        {
            string[] bits = address.Split(':');
            IPAddress addr = null;

            if (bits.Length >= 2)
            {
                address = String.Join(":", bits, 0, bits.Length - 1);
                if (!IPAddress.TryParse(address, out addr)) { addr = null; }
            }
            else
            {
                if (!IPAddress.TryParse(address, out addr)) { addr = null; };
            }

            // DNS is used only when the text is not a literal address, and only the first address
            // returned is kept. Dns.GetHostAddresses throws for a name it cannot resolve rather
            // than returning null.
            if (lookup && addr == null)
            {
                IPAddress[] addrs = Dns.GetHostAddresses(address);
                if (addrs.Length != 0) addr = addrs[0];
            }

            return addr;
        }


        // Parses strings of the form address:port for an IP end point
        public static IPEndPoint StringToEP(string address, int defaultPort = 0)
        {
            // A null address means broadcast on the default port.
            if (address == null) return new IPEndPoint(IPAddress.Broadcast, defaultPort);

            string[] bits = address.Split(':');
            IPAddress addr = null;
            int port = 0;

            if (bits.Length >= 2)
            {
                address = String.Join(":", bits, 0, bits.Length - 1);
                if (!IPAddress.TryParse(address, out addr)) { addr = null; }
                // A missing or non-numeric port falls back to defaultPort. Unlike StringToIP, a
                // non-literal host is always resolved, and null comes back only when resolution
                // yields no addresses.
                if (!Int32.TryParse(bits[bits.Length-1], out port)) port = defaultPort;
            }
            else
            {
                if (!IPAddress.TryParse(address, out addr)) { addr = null; };
                port = defaultPort;
            }

            if (addr == null)
            {
                IPAddress[] addrs = Dns.GetHostAddresses(address);
                if (addrs.Length != 0)
                {
                    addr = addrs[0];
                }
                else return null;
            }

            return new IPEndPoint(addr, port);
        }


        /// <summary>
        /// Returns TAI minus UTC at the given moment. It starts from 10 and adds one for each leap
        /// second already in force; change receives the last such date, or DateTime.MinValue before
        /// the first. From 2017-01-01 all 27 apply, giving 37.
        /// </summary>
        public static int LeapSeconds(DateTime at, out DateTime change)
        {
            // Leap second dates. These are the dates when UTC time was adjusted
            // to account for changes in the Earth's rotation
            DateTime[] changes = {
					  new DateTime (1972,  6, 30),
					  new DateTime (1972, 12, 31), new DateTime (1973, 12, 31),
					  new DateTime (1974, 12, 31), new DateTime (1975, 12, 31),
					  new DateTime (1976, 12, 31), new DateTime (1977, 12, 31),
					  new DateTime (1978, 12, 31), new DateTime (1979, 12, 31),
					  new DateTime (1981,  6, 30), new DateTime (1982,  6, 30),
					  new DateTime (1983,  6, 30), new DateTime (1985,  6, 30),
					  new DateTime (1987, 12, 31), new DateTime (1989, 12, 31),
					  new DateTime (1990, 12, 31), new DateTime (1992,  6, 30),
					  new DateTime (1993,  6, 30), new DateTime (1994,  6, 30),
					  new DateTime (1995, 12, 31), new DateTime (1997,  6, 30),
					  new DateTime (1998, 12, 31), new DateTime (2005, 12, 31),
                      new DateTime (2008, 12, 31), new DateTime (2012,  6, 30),
					  new DateTime (2015,  6, 30), new DateTime (2016, 12, 31)
			};


            // ToUniversalTime treats an input of Unspecified kind as local time.
            DateTime Ctime = at.ToUniversalTime();
            int Tai = 10; // The defined difference between UTC time and TAI (GPS) time
            change = DateTime.MinValue; // The date of the last leap second adjustment to UTC


            // The list must stay in ascending order because the loop stops at the first date not
            // yet in force.
            foreach (DateTime date in changes)
                if (date.AddDays(1) <= Ctime) // The leap second ends the day, so counts from the next
                {
                    change = date;
                    Tai++;
                }
                else
                    break; // If change date is larger than the given date we are done

            return Tai;
        }


        public static double Seconds
        {
            // Ticks are 100 ns units since 0001-01-01 in local time. The result is therefore local
            // seconds since that epoch, and it moves when the local offset changes.
            get { return DateTime.Now.Ticks / 10000000.0; }
        }

    }
}
