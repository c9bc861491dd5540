// Stand-in for a Solrenor V3 clock (a device): answers the program's V3 discovery on UDP port 9997 from its own
// address, and hands every other datagram sent to its address to HandleSession (Session.cs). While Silent (rebooting,
// Session.cs) it drops every datagram. Engine boots/time and the model after an upgrade come from Session.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Asn1Ber;

namespace FakeClock
{
    partial class Clock
    {
        public const int Port = 9997;

        public readonly ClockSettings Settings;
        public readonly string ClockId;
        public readonly uint EngineBoots = 1;
        UdpClient own, broadcast;
        volatile bool stopped;

        public Clock(ClockSettings settings)
        {
            Settings = settings;
            ClockId = "SC" + settings.Get("module_serial", "1000");
        }

        // Binds a UDP socket. Linux hands a 255.255.255.255 datagram only to sockets bound to 0.0.0.0 or to
        // 255.255.255.255, so each clock also binds 255.255.255.255:port (shared, SO_REUSEADDR: every clock gets a
        // copy) and answers from its own address:port socket.
        public static UdpClient Bind(IPAddress address, int port)
        {
            var u = new UdpClient(AddressFamily.InterNetwork);
            if (address.Equals(IPAddress.Broadcast))
                u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            u.Client.Bind(new IPEndPoint(address, port));
            return u;
        }

        public void Start()
        {
            own = Bind(Settings.Address, Port);
            broadcast = Bind(IPAddress.Broadcast, Port);
            Listen(own, false);
            Listen(broadcast, true);
        }

        public void Stop()
        {
            stopped = true;
            own.Close();
            broadcast.Close();
        }

        void Listen(UdpClient sock, bool isBroadcast)
        {
            var t = new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply;
                    try
                    {
                        byte[] data = sock.Receive(ref from);
                        if (Silent)
                            continue;
                        reply = Discovery(data);
                        if (reply == null && !isBroadcast)
                            reply = HandleSession(data, from);
                        if (reply != null)
                            own.Send(reply, reply.Length, from);
                    }
                    catch (Exception ex)
                    {
                        if (stopped)
                            return;
                        if (!(ex is SocketException))
                            Console.Error.WriteLine("clock {0}: {1}", Settings.Address, ex);
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        // The answer to a V3 discovery request (ClockDiscovery.BuildV3Discovery / BuildV3SubdeviceDiscovery), or null
        // when the datagram is not one or asks for another clock. A request is: F0 { version, octet clock id (empty =
        // any clock), 5 numbers, 3 octets, A0 { int field, null, ... } } with no user name after the id. The program
        // writes the version and the 5 numbers with BerElement.Set(17, 2) / Set(0, 2), which C# binds to the object id
        // overload: tag 0x80 with object id 17 (or 0) and index 2; a plain integer (tag 0x02) is taken too.
        byte[] Discovery(byte[] data)
        {
            var dec = new BerDecoder();
            var s = new MemoryStream(data);
            BerElement t;
            uint version;
            ushort index;
            string id;
            if (dec.Decode(s, BerTag.SolrenorSequence) == null || (t = dec.Decode(s, 0)) == null
                || (t.Tag == BerTag.SolrenorObid ? !t.Get(out version, out index) : (t.Tag != BerTag.UniversalInteger || !t.Get(out version)))
                || (t = dec.Decode(s, BerTag.UniversalOctetString)) == null || !t.Get(out id))
                return null;
            for (int i = 0; i < 5; i++)
                if ((t = dec.Decode(s, 0)) == null || (t.Tag != BerTag.UniversalInteger && t.Tag != BerTag.SolrenorObid))
                    return null;
            for (int i = 0; i < 3; i++)
                if (dec.Decode(s, BerTag.UniversalOctetString) == null)
                    return null;
            if (dec.Decode(s, BerTag.SolrenorGet) == null || (id.Length > 0 && id != ClockId))
                return null;
            var fields = new List<uint>();
            while ((t = dec.Decode(s, 0)) != null && (t.Tag == BerTag.UniversalInteger || t.Tag == BerTag.UniversalNull))
            {
                uint field;
                if (t.Tag == BerTag.UniversalInteger && t.Get(out field))
                    fields.Add(field);
            }
            return Reply((int)version, fields);
        }

        // A discovery reply in the form ClockDiscovery.ProcessTNCDiscoMessage reads: F0 { int version, octet clock id,
        // int 0, int engine boots, int engine time (Session.cs), int 0, int 0, 3 empty octets, A9 { int field, value, ... } }.
        public byte[] Reply(int version, IEnumerable<uint> fields)
        {
            var seq = new BerElement(BerTag.SolrenorSequence);
            seq.AddChild().Set((long)version, BerTag.UniversalInteger);
            seq.AddChild().Set(ClockId, BerTag.UniversalOctetString);
            seq.AddChild().Set(0L, BerTag.UniversalInteger);
            seq.AddChild().Set((long)SessionBoots, BerTag.UniversalInteger);
            seq.AddChild().Set((long)SessionTime, BerTag.UniversalInteger);
            seq.AddChild().Set(0L, BerTag.UniversalInteger);
            seq.AddChild().Set(0L, BerTag.UniversalInteger);
            for (int i = 0; i < 3; i++)
                seq.AddChild().Set("", BerTag.UniversalOctetString);
            var result = seq.AddChild(BerTag.SolrenorResult);
            foreach (uint field in fields)
            {
                string text;
                long number;
                if (!Field(field, out text, out number))
                    continue;
                result.AddChild().Set((long)field, BerTag.UniversalInteger);
                if (text != null)
                    result.AddChild().Set(text, BerTag.UniversalOctetString);
                else
                    result.AddChild().Set(number, BerTag.UniversalInteger);
            }
            var stream = new MemoryStream();
            var enc = new BerEncoder();
            foreach (BerElement e in seq)
                enc.Encode(stream, e);
            return stream.ToArray();
        }

        // The value of a discovery field: text, or a number when text is null; false for a field this clock lacks.
        bool Field(uint field, out string text, out long number)
        {
            string serial = Settings.Get("module_serial", "1000");
            text = null;
            number = 0;
            uint sub = field >> 13;
            switch (field & 0x1fff)
            {
                case 10: text = serial; break;
                case 11: text = Settings.Get("name", "Clock " + serial); break;
                case 12: text = FirmwareModel ?? Settings.Get("model", "MULTISYNC 3.10r1"); break;
                case 13: text = "Normal"; break;
                case 14: number = 1; break;
                case 18: text = "MS310"; break;
                case 22: number = long.Parse(Settings.Get("insecure", "0")); break;
                case 24: text = serial; break;
                case 715: number = 0; break;
                case 319: text = Settings.Get("sub" + sub, null); return text != null;
                case 823: number = long.Parse(Settings.Get("sub" + sub + "_state", "0")); return Settings.Get("sub" + sub, null) != null;
                default: return false;
            }
            return sub == 0;
        }
    }
}
