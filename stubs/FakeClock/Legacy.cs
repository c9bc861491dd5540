// Stand-in for the older Solrenor clocks (devices): a legacy network clock (persona=legacy, protocol 4), the same clock
// scrambled (persona=scrambled, protocol 8), a clock in TFTP recovery (persona=tftp, protocol 64) and a clock in its
// loader (persona=loader, protocol 32). Each takes files by the TFTP-style write on UDP 9992 that
// Comms.ClockConnectionRCM describes (and writes them to DIR/ADDRESS-NAME with files=DIR).
//
// legacy/scrambled: answer the 8-byte legacy request on UDP 9997 (command 1: config block, 3: status block), in the
// layouts of RCMTranslator's field tables (legacy: the short "L" offsets; scrambled: the full offsets with byte 7 the
// key, the whole reply scrambled with key 90). Keys: unit_kind (2 = TCG01E), version (net version, "2.10r3"),
// module_serial (0-65535, "4660"), clock_serial ("12345"), name (scrambled only: the legacy block has no name;
// "LEGACY"), dhcp (1: ipv4.address 0.0.0.0, so the tool sees DHCP). Loader version 1.0, unique id 4C47<serial>.
// tftp: answers the TFTP_READ discovery (32 bytes, byte 1 = 9) on UDP 9992 with [00 1D 7F 00 serial(2) 06 01 00 01]
// (ttm 0, model 1, bsl 1); key module_serial.
// loader: sends [00 1D 7F 00 serial(2) 00] every second to announce:9999 (default 255.255.255.255; Linux gives a
// broadcast only to sockets bound to 0.0.0.0, and the tool binds its own address, so give announce=the tool's
// address) and answers a directed TFTP_READ with the same 7 bytes.
// After a file whose first line is "WORD VERSION", the clock reports VERSION as its net version ("rcm") or loader
// version ("loader").
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Comms;

namespace FakeClock
{
    class LegacyClock
    {
        public readonly ClockSettings Settings;

        readonly string persona;
        readonly byte[] id;
        string version, loaderVersion = "1.0";
        UdpClient requests, transfer;
        Timer announcer;
        string receiving;
        MemoryStream received;
        int nextBlock;

        LegacyClock(ClockSettings settings)
        {
            Settings = settings;
            persona = settings.Get("persona", "legacy");
            version = settings.Get("version", "2.10r3");
            uint serial = Serial;
            id = new byte[] { 0x4C, 0x47, (byte)(serial >> 8), (byte)serial };
        }

        uint Serial { get { return uint.Parse(Settings.Get("module_serial", "4660")); } }
        bool Scrambled { get { return persona == "scrambled"; } }
        bool Legacy { get { return persona == "legacy"; } }

        public static LegacyClock Start(ClockSettings settings)
        {
            var c = new LegacyClock(settings);
            IPAddress a = settings.Address;
            c.transfer = Clock.Bind(a, ClockConnectionRCM.TransferPort);
            c.Listen(c.transfer);
            if (c.Legacy || c.Scrambled)
            {
                c.requests = Clock.Bind(a, ClockConnectionRCM.RequestPort);
                c.Listen(c.requests);
                c.Listen(Clock.Bind(IPAddress.Broadcast, ClockConnectionRCM.RequestPort));
            }
            else if (c.persona == "tftp")
                c.Listen(Clock.Bind(IPAddress.Broadcast, ClockConnectionRCM.TransferPort));
            else if (c.persona == "loader")
            {
                var to = new IPEndPoint(IPAddress.Parse(settings.Get("announce", "255.255.255.255")), 9999);
                c.transfer.EnableBroadcast = true;
                c.announcer = new Timer(x => { try { c.transfer.Send(c.LoaderAnnounce(), 7, to); } catch (Exception) { } }, null, 0, 1000);
            }
            else
                throw new ArgumentException("unknown persona " + c.persona);
            return c;
        }

        void Listen(UdpClient sock)
        {
            var t = new Thread(() =>
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        byte[] data = sock.Receive(ref from);
                        bool isTransfer = ((IPEndPoint)sock.Client.LocalEndPoint).Port == ClockConnectionRCM.TransferPort;
                        byte[] reply = isTransfer ? Transfer(data) : Request(data);
                        if (reply != null)
                            (isTransfer ? transfer : requests).Send(reply, reply.Length, from);
                    }
                    catch (SocketException) { }
                    catch (Exception e) { Console.Error.WriteLine("legacy clock: {0}", e); }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        // The legacy request: 8 bytes, byte 1 the command, bytes 3-6 the unique id (zero: any clock); scrambled
        // requests carry their key in byte 7.
        byte[] Request(byte[] data)
        {
            if (data.Length < 8 || (data[7] != 0) != Scrambled)
                return null;
            if (Scrambled)
                data = new Scrambler().DeScramble(data, data[7]);
            if (data[0] != 0)
                return null;
            bool any = data[3] == 0 && data[4] == 0 && data[5] == 0 && data[6] == 0;
            if (!any && (data[3] != id[0] || data[4] != id[1] || data[5] != id[2] || data[6] != id[3]))
                return null;
            byte[] reply;
            switch (data[1])
            {
                case 1:
                    reply = ConfigBlock();
                    break;
                case 3:
                    reply = StatusBlock();
                    break;
                default:
                    return null;
            }
            reply[0] = 1;
            reply[1] = data[1];
            reply[2] = UnitKind;
            Array.Copy(id, 0, reply, 3, 4);
            return Scrambled ? new Scrambler().Scramble(reply, 90) : reply;
        }

        byte UnitKind { get { return byte.Parse(Settings.Get("unit_kind", "2")); } }

        byte[] ConfigBlock()
        {
            RCMTranslator.ConfigAccessor.init_fields();
            byte[] b = new byte[Legacy ? RCMTranslator.ConfigAccessor.minLengthLegacy : RCMTranslator.ConfigAccessor.minLength];
            var acc = new RCMTranslator.ConfigAccessor(b, Legacy);
            acc.defaults();
            byte[] address = Settings.Address.GetAddressBytes();
            uint serial = Serial;
            acc.set("alt.system.unit_kind", UnitKind);
            acc.set("alt.system.unique_id", id);
            acc.set("system.version", version);
            acc.set("alt.system.loader_version", (ushort)(ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(loaderVersion) >> 16));
            acc.set("ipv4.current.address", address);
            acc.set("ipv4.current.router", new byte[] { address[0], address[1], address[2], 1 });
            acc.set("ipv4.current.mask", new byte[] { 255, 255, 255, 0 });
            acc.set("system.unitname", Settings.Get("name", "LEGACY"));
            acc.set("alt.eth.mac_tail", string.Format("00:{0:x2}:{1:x2}", (serial >> 8) & 0xff, serial & 0xff));
            acc.set("ipv4.address", Settings.Get("dhcp", "0") == "1" ? new byte[4] : address);
            acc.set("ipv4.mask", new byte[] { 255, 255, 255, 0 });
            acc.set("host.serial_number", Settings.Get("clock_serial", "12345"));
            return b;
        }

        byte[] StatusBlock()
        {
            var s = new MemoryStream();
            var w = new BEWriter(s);
            w.fill(Legacy ? 32 : 33, 0);
            foreach (float f in new[] { 0.9f, -0.02f, 100f })
            {
                byte[] fb = BitConverter.GetBytes(f);
                Array.Reverse(fb);
                s.Write(fb, 0, 4);
            }
            w.write_uint16(0);                  // receiver status: antenna OK, surveyed
            w.write_byte(8);                    // satellites visible
            w.fill((Legacy ? 12 : 14) * 12, 0); // no satellite slots used
            w.write_byte(6);                    // satellites used for timing
            w.write_uint32(0);
            w.write_uint16(0);
            w.write_int16(18);                  // time.utc.offset = 19 + 18
            DateTime t = DateTime.UtcNow;
            for (int i = 0; i < 2; i++)
            {
                w.write_uint16((ushort)t.Year);
                foreach (int v in new[] { t.Month, t.Day, t.Hour, t.Minute, t.Second })
                    w.write_byte((byte)v);
            }
            w.fill(2, 0);                       // local offset
            w.write_byte(1);                    // clock state: synchronised
            if (!Legacy)
                w.write_byte(3);                // both supplies good
            return s.ToArray();
        }

        byte[] LoaderAnnounce()
        {
            uint serial = Serial;
            return new byte[] { 0x00, 0x1D, 0x7F, 0, (byte)(serial >> 8), (byte)serial, 0 };
        }

        // UDP 9992: TFTP_READ discovery (tftp, loader) and the TFTP-style write (every persona).
        byte[] Transfer(byte[] data)
        {
            if (data.Length < 2 || data[0] != 0)
                return null;
            switch (data[1])
            {
                case 9:
                    if (persona == "tftp")
                    {
                        uint serial = Serial;
                        return new byte[] { 0x00, 0x1D, 0x7F, 0, (byte)(serial >> 8), (byte)serial, 0x06, 1, 0, 1 };
                    }
                    return persona == "loader" ? LoaderAnnounce() : null;
                case 2:
                    int end = Array.IndexOf(data, (byte)0, 2);
                    if (end < 0)
                        return null;
                    receiving = Encoding.ASCII.GetString(data, 2, end - 2);
                    received = new MemoryStream();
                    nextBlock = 1;
                    return Ack(0);
                case 3:
                    if (receiving == null || data.Length < 4)
                        return null;
                    int block = (data[2] << 8) | data[3];
                    if (block == ((nextBlock - 1) & 0xffff))
                        return Ack(block);
                    if (block != (nextBlock & 0xffff))
                        return null;
                    received.Write(data, 4, data.Length - 4);
                    nextBlock++;
                    if (data.Length - 4 < 512)
                        Keep(receiving, received.ToArray());
                    return Ack(block);
                case 5:
                    receiving = null;
                    return null;
            }
            return null;
        }

        // A file is complete (its last block may still be sent again and is acknowledged again).
        void Keep(string name, byte[] file)
        {
            string dir = Settings.Get("files", null);
            if (dir != null)
                File.WriteAllBytes(Path.Combine(dir, Settings.Get("address", "") + "-" + name), file);
            int nl = Array.IndexOf(file, (byte)'\n');
            string[] first = Encoding.ASCII.GetString(file, 0, nl < 0 ? Math.Min(file.Length, 40) : nl).Split(' ');
            if (first.Length == 2 && name == "rcm")
                version = first[1];
            else if (first.Length == 2 && name == "loader")
                loaderVersion = first[1];
        }

        static byte[] Ack(int block)
        {
            return new byte[] { 0, 4, (byte)(block >> 8), (byte)block };
        }
    }
}
