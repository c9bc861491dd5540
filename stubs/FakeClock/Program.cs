// Stand-in for a Solrenor clock (a device): a console program that plays one or more clocks on this machine.
// Usage: FakeClock.exe "key=value,key=value,..." ...   (one such argument per clock).
// Prints "ready" once every clock's sockets are bound, then runs until killed.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: InternalsVisibleTo("UniversalUpgradeTool.Tests")]

namespace FakeClock
{
    // The settings of one stand-in clock: "key=value,key=value,..." (a comma inside a value is kept when the text
    // after it is not "key=", so a model such as "NTS03G [3.18b2,1.0]" can be given).
    class ClockSettings
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static ClockSettings Parse(string line)
        {
            var s = new ClockSettings();
            foreach (var part in Regex.Split(line.Trim(), @",(?=\s*[A-Za-z_][A-Za-z0-9_]*=)"))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                    throw new ArgumentException("not key=value: " + part);
                s.values[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            return s;
        }

        public string Get(string key, string def)
        {
            string v;
            return values.TryGetValue(key, out v) ? v : def;
        }

        public IPAddress Address
        {
            get
            {
                string a = Get("address", null);
                if (a == null)
                    throw new ArgumentException("a clock needs address=...");
                return IPAddress.Parse(a);
            }
        }
    }

    partial class Clock
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: FakeClock.exe \"address=127.0.0.2,module_serial=5001,...\" ...");
                return 2;
            }
            var clocks = new List<Clock>();
            foreach (var line in args)
            {
                var settings = ClockSettings.Parse(line);
                if (settings.Get("persona", "v3") == "v3")
                {
                    var c = new Clock(settings);
                    c.Start();
                    clocks.Add(c);
                }
                else
                    LegacyClock.Start(settings);
            }
            Console.WriteLine("ready");
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
