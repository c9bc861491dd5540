/*
 * Drives an IRIG-B tester over a serial port with a small framed binary protocol, exposing it
 * through the ClockConnection interface. Packet builds outgoing frames through Encoded and also
 * parses incoming bytes one at a time. SerialComms owns the port, feeds received bytes into a
 * single parser on the port's event thread, and hands completed frames to the calling thread
 * through a queue and an event. GetAll, Set, PutFile and Reboot each run as a task that creates or
 * reuses the shared serialComms, opens it, and exchanges request and ACK pairs through
 * SendAndWaitForResponse. Close cancels pending work through the shared tasks token source and
 * drops the link, so the next operation starts with a new port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.Remoting.Channels;
using System.Management;

namespace Comms
{
    class ClockConnectionIRIGB : ClockConnection, IDisposable
    {
        /// <summary>
        /// Shared by every operation and recreated whenever it is null or disposed, because open
        /// and write failures dispose it rather than leave a broken port in place.
        /// </summary>
        private SerialComms serialComms;
        /// <summary>
        /// Task of the Close in progress, handed back to Close calls that overlap it.
        /// </summary>
        private Task<Result> closing;
        private bool disposed;

        /// <summary>
        /// Byte-wise 16-bit CRC without a lookup table, starting at 0xFFFF with no final XOR. Both
        /// directions use it: Encoded appends the register low byte first, and the parser also
        /// feeds in those two bytes and accepts the frame when the register ends at zero.
        /// </summary>
        private class CRC16
        {
            private ushort crc = 0xffff;

            /// <summary>
            /// Folds one byte into the register with shifts and XORs, rebuilding the high half and
            /// then the low half so each intermediate value fits in a byte.
            /// </summary>
            public void add_byte(byte value)
            {
                byte x = (byte)(value ^ (byte)(crc & 0xff));
                x ^= (byte)(x << 4);
                byte hi = (byte)((x >> 5) ^ x);
                byte lo = (byte)(crc >> 8);
                crc = (UInt16)((crc & 0xff) | (hi << 8));
                lo = (byte)((x << 3) ^ lo);
                lo ^= (byte)(x >> 4);
                crc = (UInt16)(lo | (crc & 0xff00));
            }
            public void reset()
            {
                crc = 0xffff;
            }

            public System.UInt16 CRC
            {
                get { return crc; }
            }
        }

        /// <summary>
        /// One protocol frame: 5 header bytes, a 16-bit payload size, a type byte, a 32-bit
        /// address, the payload and a 16-bit CRC, with multi-byte fields little-endian. An instance
        /// also serves as an incremental parser, and its parse fields carry state from one
        /// ParseChar call to the next.
        /// </summary>
        public class Packet
        {
            /// <summary>
            /// Requests use the low values. A reply carries the request type with ACK or NAK OR'd
            /// in, so DESCRIPTOR (0x45) is an acknowledged READID.
            /// </summary>
            public enum Type : int {
                UNKNOWN = 0,
                ERASE = 1,
                PROGRAM = 2,
                RESTART = 3,
                DISCOVERY = 4,
                READID = 5,
                DESCRIPTOR = READID | ACK,
                SETID = 6,
                ACK = 0x40,
                NAK = 0x80
            };

            private enum ParseSection : int
            {
                HEADER = 0, SIZE = 1, TYPE = 2, ADDRESS = 3, PAYLOAD = 4, CRC = 5
            }

            /// <summary>
            /// Sync pattern at the start of every frame. The CRC does not cover it.
            /// </summary>
            static byte[] header = { 0xA5, 0x5A, 0xA6, 0x5B, 0xA7 };
            private ParseSection parseSection;
            private int parsePos;
            private ushort parseSize;
            private CRC16 parseCRC = new CRC16();
            /// <summary>
            /// Time the last byte was parsed. A gap of 5 seconds drops a half-received frame.
            /// </summary>
            private DateTime parseIncoming = DateTime.Now;

            public Type type = Type.ACK;
            public UInt32 address;
            public UInt32 offset;
            /// <summary>
            /// Number of payload bytes to send from offset onward. This lets one large buffer go
            /// out in slices without copying.
            /// </summary>
            public UInt32 length;
            public byte[] payload;

            /// <summary>
            /// Payload bytes actually encoded: length clipped to what remains after offset.
            /// Example: with a 1000-byte payload, offset 768 and length 256, the sum 1024 is not
            /// below 1000, so the result is 1000 − 768 = 232. An offset past the end gives 0.
            /// </summary>
            public ushort Size
            {
                get {
                    if (payload == null || offset > payload.Length)
                        return 0;
                    if (offset + length < payload.Length)
                        return (ushort)length;
                    else
                        return (ushort)(payload.Length - offset);
                }
            }

            public Packet()
            {

            }
            /// <summary>
            /// Parses a whole buffer and stops at the first frame whose CRC checks. If no frame
            /// checks, type becomes UNKNOWN and the other fields keep whatever the parser had
            /// filled in.
            /// </summary>
            public Packet(byte[] packet)
            {
                bool parsed = false;
                foreach (byte b in packet)
                {
                    if (parsed = Parse(b))
                        break;
                }
                if (!parsed)
                    type = Type.UNKNOWN;
            }
            public Packet(Type type, UInt32 address, byte[] payload)
            {
                this.type = type;
                this.address = address;
                this.payload = payload;
                this.offset = 0;
                this.length = (UInt32)(payload == null ? 0 : payload.Length);
            }
            public Packet(Type type, UInt32 address, byte[] payload, UInt32 offset, UInt32 length)
            {
                this.type = type;
                this.address = address;
                this.payload = payload;
                this.offset = offset;
                this.length = length;
            }
            /// <summary>
            /// Copies the fields but shares the payload array. Queued copies still keep their own
            /// data, because the parser allocates a new array for each frame in the SIZE step.
            /// </summary>
            public Packet(Packet copy)
            {
                this.type = copy.type;
                this.address = copy.address;
                this.payload = copy.payload;
                this.offset = copy.offset;
                this.length = copy.length;
            }
            /// <summary>
            /// Clears the fields and returns the parser to the header state. Run it before using a
            /// Packet as a parser, as SerialComms does.
            /// </summary>
            public void reset()
            {
                type = Type.UNKNOWN;
                address = 0;
                length = 0;
                payload = null;
                offset = length = 0;

                parsePos = 0;
                parseSize = 0;
                parseSection = ParseSection.HEADER;

                parseCRC.reset();
                parseIncoming = DateTime.Now;
            }
            public bool Parse(int c)
            {
                return (ParseChar(c) == 1);
            }
            /// <summary>
            /// Consumes one byte. Returns -1 when the byte breaks the header match and 1 when it
            /// completes a frame whose CRC checks. In every other case it returns 0, including when
            /// a frame ends with a bad CRC and is dropped.
            /// </summary>
            public int ParseChar(int c)
            {
                // A gap of five seconds or more abandons any partial frame. The stale CRC, size
                // and address need no clearing: the CRC is reset when the header completes, and
                // the size and address are fully shifted over by new bytes.
                if (DateTime.Now - parseIncoming >= TimeSpan.FromSeconds(5))
                {
                    parseSection = ParseSection.HEADER;
                    parsePos = 0;
                }
                parseIncoming = DateTime.Now;

                // The CRC covers every byte after the header, including the two received CRC
                // bytes, which is why a good frame leaves it at zero.
                if (parseSection != ParseSection.HEADER)
                    parseCRC.add_byte((byte)c);

                switch (parseSection)
                {
                    case ParseSection.HEADER:
                        // Any mismatch restarts header matching from its first byte.
                        if (header[parsePos++] != (byte)c)
                        {
                            parsePos = 0;
                            return -1;
                        }
                        else if (parsePos == header.Length)
                        {
                            // Resetting here, when the header completes, gives each frame a fresh
                            // CRC even if the previous frame was cut off partway.
                            parseCRC.reset();
                            parseSection = ParseSection.SIZE;
                            parsePos = 0;
                        }
                        break;
                    case ParseSection.SIZE:
                        // Little-endian: each byte enters at the top and the earlier byte moves
                        // down. Bytes 0x10 then 0x01 give 0x1000, then 0x0010 | 0x0100 = 0x0110
                        // (272).
                        parseSize >>= 8;
                        parseSize |= (ushort)(c << 8);
                        if (++parsePos == 2)
                        {
                            // A new array for each frame keeps earlier copies of this Packet
                            // independent of the frame now arriving.
                            if (parseSize > 0)
                                payload = new byte[parseSize];
                            else
                                payload = null;
                            parseSection = ParseSection.TYPE;
                            parsePos = 0;
                        }
                        break;
                    case ParseSection.TYPE:
                        // The byte is cast as it is, so values outside the enum are kept rather
                        // than rejected.
                        type = (Type)c;
                        parseSection = ParseSection.ADDRESS;
                        break;
                    case ParseSection.ADDRESS:
                        // Same shift-in scheme as the size, over four bytes, so the previous
                        // address is fully replaced.
                        address >>= 8;
                        address |= (uint)(c << 24);
                        if (++parsePos == 4)
                        {
                            // A zero size skips the payload and goes straight to the CRC.
                            parseSection = parseSize > 0 ? ParseSection.PAYLOAD : ParseSection.CRC;
                            parsePos = 0;
                        }
                        break;
                    case ParseSection.PAYLOAD:
                        payload[parsePos++] = (byte)c;
                        if (parsePos == parseSize)
                        {
                            this.length = parseSize;
                            this.offset = 0;
                            parseSection = ParseSection.CRC;
                            parsePos = 0;
                        }
                        break;
                    // The CRC bytes are not stored, because the running register already includes
                    // them.
                    case ParseSection.CRC:
                        if (++parsePos == 2)
                        {
                            parseSection = ParseSection.HEADER;
                            parsePos = 0;
                            // On a CRC mismatch the parser still returns to the header state and
                            // reports 0, so the frame is dropped without any signal.
                            if (parseCRC.CRC == 0)
                                return 1;
                        }
                        break;
                }
                return 0;
            }

            /// <summary>
            /// Reads until a frame completes or the stream ends. Bytes after a completed frame stay
            /// unread in the stream.
            /// </summary>
            public bool Parse(System.IO.Stream data)
            {
                int b;
                while ((b = data.ReadByte()) >= 0)
                {
                    if (Parse(b))
                        return true;
                }
                return false;
            }

            public Byte[] Encoded
            {
                get
                {
                    CRC16 crc = new CRC16();
                    // 5 header + 2 size + 1 type + 4 address + 2 CRC = 14 bytes, plus Size payload
                    // bytes.
                    byte[] p = new byte[14 + Size]; // header + size + type + address + crc
                    int i = 0;
                    for (byte j = 0; j < header.Length; j++)
                    {
                        p[i++] = header[j];
                    }
                    // Each field byte is written and folded into the CRC in one step, in the same
                    // order the parser reads them.
                    crc.add_byte(p[i++] = (byte)(Size & 0xff));
                    crc.add_byte(p[i++] = (byte)(Size >> 8));
                    crc.add_byte(p[i++] = (byte)type);
                    crc.add_byte(p[i++] = (byte)(address & 0xff));
                    crc.add_byte(p[i++] = (byte)((address >> 8) & 0xff));
                    crc.add_byte(p[i++] = (byte)((address >> 16) & 0xff));
                    crc.add_byte(p[i++] = (byte)((address >> 24) & 0xff));
                    if (payload != null)
                    {
                        for (UInt32 j = offset; j < offset + length; j++)
                        {
                            // Skips indices past the end of the payload, so the number of bytes
                            // written matches Size and the array length.
                            if (j < payload.Length)
                                crc.add_byte(p[i++] = payload[j]);
                        }
                    }
                    // Low byte first, the order that makes the receiver's CRC come out zero.
                    p[i++] = (byte)(crc.CRC & 0xff);
                    p[i++] = (byte)(crc.CRC >> 8);
                    return p;
                }
            }
        }

        /// <summary>
        /// Owns the serial port and the single parser fed by its receive events. Completed frames
        /// pass to the sending thread through inputQueue and evt. Any open or write failure
        /// disposes the object so its owner replaces it.
        /// </summary>
        private class SerialComms : IDisposable
        {
            SerialPort port;
            Packet parser = new Packet();
            ConcurrentQueue<Packet> inputQueue = new ConcurrentQueue<Packet>();
            ManualResetEvent evt = new ManualResetEvent(false);
            bool disposed;

            public SerialComms(string portName)
            {
                port = new SerialPort();
                // Fixed settings: 115200 baud, 8 data bits, no parity, one stop bit. A write
                // blocks for at most 5 seconds.
                port.BaudRate = 115200;
                port.DataBits = 8;
                port.StopBits = System.IO.Ports.StopBits.One;
                port.Parity = System.IO.Ports.Parity.None;
                port.PortName = portName;
                port.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(data_serial_bt);
                port.WriteTimeout = 5000;
                parser.reset();
            }

            public bool IsDisposed { get { return disposed; } }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposed)
                {
                    return;
                }

                if (disposing)
                {
                    try
                    {
                        // If Close throws, Dispose is tried instead so the port is still released.
                        port.Close();
                    }
                    catch (Exception)
                    {
                        port.Dispose();
                    }

                    evt.Dispose();
                }

                disposed = true;
            }
            /// <summary>
            /// Returns true when the port is already open or opens now. On failure the object
            /// disposes itself, and callers detect that through IsDisposed.
            /// </summary>
            public bool open_or_dispose()
            {
                if (port.IsOpen)
                    return true;

                try
                {
                    port.Open();
                }
                catch (Exception)
                {
                    Dispose();
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Runs on the serial port's event thread, not on the caller's. It reads the bytes
            /// available now and queues a copy of each completed frame, because the parser object
            /// is reused for the next frame.
            /// </summary>
            void data_serial_bt(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
            {
                System.IO.Ports.SerialPort sp = (System.IO.Ports.SerialPort)sender;
                int size = sp.BytesToRead;
                if (size > 0)
                {
                    byte[] data = new byte[size];
                    sp.Read(data, 0, size);
                    foreach (byte b in data)
                    {
                        if (parser.ParseChar(b) == 1)
                        {
                            inputQueue.Enqueue(new Packet(parser));
                            evt.Set();
                        }
                    }
                }
            }
            public bool Send(byte [] request)
            {
                try
                {
                    port.Write(request, 0, request.Length);
                }
                catch (Exception)
                {
                    Dispose();
                    return false;
                }
                return true;
            }
            public string PortName
            {
                get { return port.PortName; }
            }
            /// <summary>
            /// Sends the request and waits for a reply whose type is the request type with ACK set;
            /// for example, DISCOVERY 0x04 expects 0x44. Each retry rewrites the request and waits
            /// up to timeout ms. Returns null after the last try, on cancellation, or after a write
            /// failure, which also disposes this object.
            /// </summary>
            public Packet SendAndWaitForResponse(Packet request, int retries, int timeout, CancellationToken ct)
            {
                // Index 0 is evt, so WaitAny returning 0 means a frame arrived. Index 1 wakes the
                // wait when cancellation is requested.
                WaitHandle[] handles = new WaitHandle[2] { evt, ct.WaitHandle };
                for (int i = 0; i < retries; i++)
                {
                    if (request != null)
                    {
                        byte[] data = request.Encoded;
                        try
                        {
                            port.Write(data, 0, data.Length);
                        }
                        catch (Exception)
                        {
                            Dispose();
                            return null;
                        }
                    }

                    bool signaled = WaitHandle.WaitAny(handles, timeout) == 0;
                    if (ct.IsCancellationRequested)
                        break;
                    if (signaled)
                    {
                        // Reset happens before draining, so a frame queued during the drain sets
                        // evt again and is seen on the next wait.
                        evt.Reset();
                        Packet received;
                        // Replies that do not match, including NAKs and stale replies, are
                        // discarded. If none matches, the loop sends the request again on its next
                        // try.
                        while (inputQueue.TryDequeue(out received))
                            if (received.type == (request.type | Packet.Type.ACK))
                                return received;
                    }
                }
                return null;
            }
        }

        public ClockConnectionIRIGB(ClockConnectionInfo info)
        {
            this.connectionInfo = info;
        }
        /// <summary>
        /// Supplies the token for operations whose caller passed a token that cannot be cancelled.
        /// Close cancels it and installs a new one, so only work started before that Close is
        /// cancelled.
        /// </summary>
        CancellationTokenSource tasks = new CancellationTokenSource();
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {

            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                tasks.Dispose();
                if (serialComms != null)
                {
                    serialComms.Dispose();
                }
            }

            disposed = true;
        }


        public override void Cancel()
        {
            base.Cancel();
        }

        public override void UpdateSessionObjects(Snmp.SnmpSet values)
        {
            base.UpdateSessionObjects(values);
        }
        public override void UpdateObjectMetadata(ObjectMetadata metadata)
        {
            base.UpdateObjectMetadata(metadata);
        }

        /// <summary>
        /// This link has no authentication, so login completes at once with success.
        /// </summary>
        public override Task<Result> Login(string userName, string passwordAuth, string passwordPriv, CancellationToken ct = default(CancellationToken))
        {
            return Task<Result>.Factory.StartNew((a) =>
            {
                return Result.SUCCESS;
            }, ct);
        }

        public override Task<Result> ChangePassword(string newPasswordAuth, string newPasswordPriv, CancellationToken ct = default(CancellationToken))
        {
            return base.ChangePassword(newPasswordAuth, newPasswordPriv, ct);
        }

        public override bool CheckPassword(bool priv, string password)
        {
            return base.CheckPassword(priv, password);
        }

        public override LoginStatus GetLoginStatus()
        {
            return LoginStatus.LOGIN_ONLINE;
        }

        public override Result Watch(double interval, params string[] keys)
        {
            return base.Watch(interval, keys);
        }

        public override Result Unwatch(Snmp.SnmpSet values)
        {
            return base.Unwatch(values);
        }

        /// <summary>
        /// Reported as open without checking the port, which each operation opens when it needs it.
        /// </summary>
        public override bool IsOpen { get { return true; } }

        /// <summary>
        /// Runs GetAll and blocks on its result inside this task. Values receive the gathered
        /// objects only on success.
        /// </summary>
        public override Task<Result> Get(Snmp.SnmpSet values, CancellationToken ct = default(CancellationToken))
        {
            if (!ct.CanBeCanceled)
                ct = tasks.Token;
            return Task<Result>.Factory.StartNew((a) =>
            {
                Snmp.SnmpSet results = new Snmp.SnmpSet();
                Result r = GetAll(results).Result;
                if (r != Result.SUCCESS)
                    return r;
                values.assume(results);
                return Result.SUCCESS;
            }, ct);
        }

        public override Task<Result> Set(Snmp.SnmpSet values, CancellationToken ct = default(CancellationToken))
        {
            if (!ct.CanBeCanceled)
                ct = tasks.Token;
            return Task<Result>.Factory.StartNew((a) =>
            {
                // The firmware version selects the EEPROM layout to write. Below 0x01030000 only a
                // numeric serial number is written, as four big-endian bytes; for example, 1234
                // becomes 00 00 04 D2.
                uint netVersion = new ClockConnectionInfo.NewVersionBreakdown(connectionInfo.Model).netVersion;
                Snmp.SnmpElement key;
                Byte[] packet = null;

                if (netVersion < 0x01030000) // EEPROM map: serial number is at $000000
                {
                    UInt32 i;
                    // A missing or non-numeric serial number leaves packet null, and the result is
                    // BAD_VALUE.
                    if (values.TryGetValue("system.serial_number", out key) && UInt32.TryParse(key.String, out i))
                    {
                        packet = new byte[4];
                        packet[0] = (byte)(i >> 24 & 0xff);
                        packet[1] = (byte)(i >> 16 & 0xff);
                        packet[2] = (byte)(i >> 8 & 0xff);
                        packet[3] = (byte)(i & 0xff);
                    }
                }
                else if (values.ContainsKey("system.serial_number") || values.ContainsKey("system.bluescreen")) // EEPROM map: ID structure at $000000
                {
                    // create a default EEPROM payload:
                    packet = new byte[24];
                    packet[0] = 0xff;   // position 0 = checksum = 0xFF + 0xFF + 0xFF + 0xFF = 0x03FC result in lower byte
                    packet[1] = 0xff;
                    packet[2] = 0xff;
                    packet[3] = 0xff;
                    // Falls back to the serial already known for this connection when only
                    // bluescreen is being set.
                    byte[] serialBytes = Encoding.UTF8.GetBytes(connectionInfo.ClockSerial);
                    for (int i = 4; i < 24; i++)
                        packet[i] = 0x00;
                    if (values.TryGetValue("system.serial_number", out key))
                        serialBytes = Encoding.UTF8.GetBytes(key.String);
                    // The serial fills bytes 4–19. Longer text is cut to 16 bytes, and shorter
                    // text is left zero-padded.
                    if (serialBytes.Length > 16)
                        Array.Copy(serialBytes, 0, packet, 4, 16);
                    else
                        Array.Copy(serialBytes, 0, packet, 4, serialBytes.Length);
                    packet[20] = 0x01;  // bit[0] is fixed at 1 to avoid all bit-0 lines from floating low
                    packet[21] = 0x00;
                    packet[22] = 0x00;
                    packet[23] = 0x00;
                    if (values.TryGetValue("system.bluescreen", out key))
                    {
                        // Bit 0 of byte 21 carries the bluescreen flag.
                        if (key.Bool)
                            packet[21] |= 0x01;
                    }
                }

                // Results: SUCCESS on ACK, PROTOCOL_ERROR after four unanswered one-second tries,
                // BAD_VALUE when no payload could be built, and BAD_OBJECT when the port will not
                // open.
                if (packet != null)
                {
                    if (serialComms == null || serialComms.IsDisposed)
                        serialComms = new SerialComms(connectionInfo.RemoteAddress);
                    if (serialComms.open_or_dispose())
                    {
                        if (serialComms.SendAndWaitForResponse(new Packet(Packet.Type.SETID, 0x08000000, packet), 4, 1000, ct) == null)
                        {
                            serialComms.Dispose();
                            return Result.PROTOCOL_ERROR;   // did not get ACK back
                        }
                        return Result.SUCCESS;
                    }
                }
                else
                    return Result.BAD_VALUE;
                return Result.BAD_OBJECT;
            }, ct);
        }

        /// <summary>
        /// Copies the list into an SnmpSet so both overloads share one implementation.
        /// </summary>
        public override Task<Result> Set(List<KeyValuePair<string, Snmp.SnmpElement>> values, CancellationToken ct = default(CancellationToken))
        {
            Snmp.SnmpSet set = new Snmp.SnmpSet();
            foreach (KeyValuePair<string, Snmp.SnmpElement> kv in values)
                set.Add(kv.Key, kv.Value);
            return Set(set, ct);
        }

        /// <summary>
        /// Queries the device with DISCOVERY and then READID, each with four one-second tries. It
        /// fills values with the decoded versions, serial number, EEPROM id and bluescreen flag,
        /// plus fixed entries. A failed exchange disposes the link and returns PROTOCOL_ERROR.
        /// </summary>
        public override Task<Result> GetAll(Snmp.SnmpSet values, CancellationToken ct = default(CancellationToken))
        {
            if (!ct.CanBeCanceled)
                ct = tasks.Token;
            return Task<Result>.Factory.StartNew((a) =>
            {
                if (serialComms == null || serialComms.IsDisposed)
                    serialComms = new SerialComms(connectionInfo.RemoteAddress);
                if (serialComms.open_or_dispose()) // maintain open port until requested to close, to avoid port busy at close/discovery
                {
                    Packet descriptor = serialComms.SendAndWaitForResponse(new Packet(Packet.Type.DISCOVERY, 0x08000000, null), 4, 1000, ct);
                    if (descriptor == null)
                    {
                        serialComms.Dispose();
                        return Result.PROTOCOL_ERROR; // did not receive a valid discovery response
                    }
                    if (ct.IsCancellationRequested)
                        return Result.CANCELLED;

                    Packet readid = serialComms.SendAndWaitForResponse(new Packet(Packet.Type.READID, 0x08000000, null), 4, 1000, ct);
                    if (readid == null)
                    {
                        serialComms.Dispose();
                        return Result.PROTOCOL_ERROR; // did not receive a valid readid response
                    }
                    if (ct.IsCancellationRequested)
                        return Result.CANCELLED;

                    int size = 0;
                    // The descriptor starts with a zero-terminated string. size stops on the
                    // terminator, so the first ++size below steps past it.
                    for (size = 0; size < descriptor.payload.Length && descriptor.payload[size] != 0; size++) ; // read string
                    string oem = new string(Encoding.UTF8.GetChars(descriptor.payload, 0, size));

                    // Two big-endian version words follow the string. Example: "ABC\0" 01 02 03 04
                    // gives loader 0x0102 and flash 0x0304.
                    ushort ldrVers = descriptor.payload[++size];
                    ldrVers <<= 8;
                    ldrVers |= descriptor.payload[++size];

                    ushort flashVers = descriptor.payload[++size];
                    flashVers <<= 8;
                    flashVers |= descriptor.payload[++size];

                    UInt32 serialNumber = 0; // this descriptor is fixed the 4-byte pattern as opposed to text string, so not necessarily decoded as DOC version suggests.
                    // The first four READID bytes form the numeric serial, most significant byte
                    // first.
                    for (int i = 0; i < 4; i++)
                    {
                        serialNumber <<= 8;
                        serialNumber |= readid.payload[i];
                    }
                    string serialString;
                    // All ones marks a text serial instead, read from bytes 16–31 up to the first
                    // zero byte.
                    if (serialNumber == 0xffffffff && readid.payload.Length >= 32) // serial number is text string
                    {
                        Byte[] txt = new byte[16];
                        Array.Copy(readid.payload, 16, txt, 0, 16);
                        int j;
                        for (j = 0; j < 16 && txt[j] != 0; j++) ;
                        Array.Resize(ref txt, j);
                        serialString = new string(Encoding.UTF8.GetChars(txt));
                    }
                    else
                        serialString = String.Format("{0}", serialNumber);

                    byte[] id = new byte[12];
                    // Bytes 4–15 are reported unchanged as the EEPROM id.
                    Array.Copy(readid.payload, 4, id, 0, 12);

                    bool bluescreen = false;
                    if (readid.payload.Length >= 36)  // then read status word
                    {
                        // The status word is little-endian in bytes 32–35. Example: 0x0101 sets
                        // bluescreen, while 0x0100 or 0x0001 does not.
                        UInt32 stat = (UInt32)(readid.payload[35] << 24) | (UInt32)(readid.payload[34] << 16) 
                            | (UInt32)(readid.payload[33] << 8) | (UInt32)(readid.payload[32]);
                        if ((stat & 255) > 0 && (stat & 256) == 256) // any of bits 0-7 is set AND bit 8 is asserted
                            bluescreen = true;
                    }

                    // Versions print as major.minor from the high and low bytes; for example,
                    // 0x0304 prints as 3.4.
                    string descr = String.Format("IRIG-B Tester [{0}.{1}, {2}.{3}]", flashVers >> 8, flashVers & 0xff, ldrVers >> 8, ldrVers & 0xff);
                    values.Set("snmp.sysDescr", descr, Snmp.SnmpElement.AccessType.ReadOnly);
                    values.Set("system.version", String.Format("{0}.{1}", flashVers >> 8, flashVers & 0xff), Snmp.SnmpElement.AccessType.ReadOnly);
                    values.Set("system.loader_version", String.Format("{0}.{1}", ldrVers >> 8, ldrVers & 0xff), Snmp.SnmpElement.AccessType.ReadOnly);
                    values.Set("system.serial_number", serialString, Snmp.SnmpElement.AccessType.ReadWrite);
                    values.Set("system.eeprom_id", id, Snmp.SnmpElement.AccessType.ReadOnly);
                    values.Set("system.restart", (UInt32)0, Snmp.SnmpElement.AccessType.ReadWrite);
                    values.Set("system.bluescreen", bluescreen, Snmp.SnmpElement.AccessType.ReadWrite);
                    values.Set("user.own.name", "user", Snmp.SnmpElement.AccessType.ReadOnly);
                    values.Set("user.own.group", (UInt32)1, Snmp.SnmpElement.AccessType.ReadOnly);
                    values.Set("file.size.loader", (UInt32)32*1024, Snmp.SnmpElement.AccessType.ReadWrite);
                    values.Set("file.size.mainline", (UInt32)224*1024, Snmp.SnmpElement.AccessType.ReadWrite);
                    values.Set("file.size.full", (UInt32)256*1024, Snmp.SnmpElement.AccessType.ReadWrite);

                    // Tags are numbered from 11 in the set's enumeration order, and each entry
                    // gets the common constraints for its bare name.
                    UInt32 tag = 10;
                    foreach (KeyValuePair<string, Snmp.SnmpElement> kv in values)
                    {
                        kv.Value.Tag = ++tag;
                        kv.Value.Constraints = Snmp.SnmpElement.CommonConstraints(new ObjectName(kv.Key).NameOnly, false, null);
                    }

                    return Result.SUCCESS;
                }
                else
                    return Result.BAD_OBJECT; // open port failed
            }, ct);
        }

        /// <summary>
        /// There is nothing to refresh, so it returns a task that has already completed with
        /// success.
        /// </summary>
        public override Task<Result> RefreshMetadata(CancellationToken ct = default(CancellationToken))
        {
            TaskCompletionSource<Result> result = new TaskCompletionSource<Result>();
            result.SetResult(Result.SUCCESS);
            return result.Task;
        }

        /// <summary>
        /// An existing live link is kept and reported as success without reopening. Otherwise a new
        /// link is created and opened, and HARDWARE_ERROR reports a port that will not open.
        /// </summary>
        public override Result Open(ClockConnectionInfo info)
        {
            connectionInfo = info;
            if (serialComms == null || serialComms.IsDisposed)
                serialComms = new SerialComms(connectionInfo.RemoteAddress);
            else
                return Result.SUCCESS;

            if (serialComms.open_or_dispose())
                return Result.SUCCESS;
            return Result.HARDWARE_ERROR;
        }

        public override Task<Result> ReOpen(bool andLogin, CancellationToken ct)
        {
            return base.ReOpen(andLogin, ct);
        }

        /// <summary>
        /// Overlapping calls share the running close task. The close cancels every operation that
        /// uses the default token, replaces the token source for later calls, and drops the link so
        /// the next operation reopens the port.
        /// </summary>
        public override Task<Result> Close(CancellationToken ct = default(CancellationToken))
        {
            if (closing != null && !closing.IsCompleted)
                return closing;
            closing = Task<Result>.Factory.StartNew(() =>
            {
                tasks.Cancel();
                tasks = new CancellationTokenSource();
                if (serialComms != null && !serialComms.IsDisposed)
                {
                    serialComms.Dispose();
                }
                serialComms = null;
                return Result.SUCCESS;
            });
            return closing;
        }

        public override Task<Result> PutFile(string filename, byte[] data, Func<string, int, int, bool> progress, CancellationToken ct = default(CancellationToken))
        {
            if (!ct.CanBeCanceled)
                ct = tasks.Token;
            return Task<Result>.Factory.StartNew(() =>
            {
                // The default region starts 128 KiB above 0x08000000 and spans 128 KiB. A raw_
                // prefix moves it down to start at 0x08000000.
                UInt32 flashaddr = 0x08000000 + 128*1024;
                UInt32 maxlen = 128*1024;

                if (filename.StartsWith("raw_"))
                {
                    flashaddr -= maxlen;    // orient around full-sized buffer start address
                    filename = filename.Substring(4);
                }

                // loader keeps the region start with a 32 KiB limit. mainline starts 32 KiB in
                // with the remaining 96 KiB. full uses the whole region. Example: raw_mainline
                // writes from 0x08008000 and mainline from 0x08028000. Any other name gives
                // BAD_OBJECT, and oversized data gives BAD_VALUE.
                switch (filename)
                {
                    case "loader":
                        maxlen = 32*1024;
                        goto case "full";
                    case "mainline":
                        flashaddr += 32 * 1024;
                        maxlen -= 32 * 1024;
                        goto case "full";
                    case "full":
                        if (data.Length > maxlen)
                            return Result.BAD_VALUE;
                        break;
                    default:
                        return Result.BAD_OBJECT;
                }

                // With empty data, end equals the start, so nothing is erased or written and the
                // result is SUCCESS once the port opens.
                UInt32 end = flashaddr + (UInt32)data.Length;

                if (serialComms == null || serialComms.IsDisposed)
                    serialComms = new SerialComms(connectionInfo.RemoteAddress);

                if (!serialComms.open_or_dispose())
                    return Result.PROTOCOL_ERROR;

                UInt32 dataptr = 0;
                // Data goes out in 256-byte PROGRAM packets that slice data without copying. The
                // last chunk shrinks to the remainder; for example, 1000 bytes go out as 256, 256,
                // 256 and 232.
                UInt32 chunkSize = 256;

                while (flashaddr < end)
                {
                    if (dataptr + chunkSize > data.Length)
                        chunkSize = (UInt32)(data.Length - dataptr);
                    // Each region start above is 32 KiB aligned, so the first chunk always
                    // triggers an erase. Because 32 KiB is a multiple of 256, later addresses land
                    // exactly on each boundary.
                    if ((flashaddr & ((32 * 1024) - 1)) == 0) // erase at every 32k boundary
                    {
                        if (serialComms.SendAndWaitForResponse(new Packet(Packet.Type.ERASE, flashaddr, null), 4, 2000, ct) == null)
                            return Result.PROTOCOL_ERROR; // did not receive a valid erase success
                        if (ct.IsCancellationRequested)
                            return Result.CANCELLED;
                    }
                    if (serialComms.SendAndWaitForResponse(new Packet(Packet.Type.PROGRAM, flashaddr, data, dataptr, chunkSize), 4, 2000, ct) == null)
                        return Result.PROTOCOL_ERROR; // did not receive a valid program success
                    if (ct.IsCancellationRequested)
                        return Result.CANCELLED;
                    dataptr += chunkSize;
                    flashaddr += chunkSize;
                    // progress receives the bytes sent so far and the total. Returning false stops
                    // the upload as CANCELLED.
                    if (progress != null && !progress.Invoke(null, (int)dataptr, data.Length))
                        return Result.CANCELLED;
                }
                return Result.SUCCESS;
            }, ct);
        }

        public override Task<Tuple<Result, byte[]>> GetFile(string filename, Func<string, int, int, bool> progress, CancellationToken ct = default(CancellationToken))
        {
            return base.GetFile(filename, progress, ct);
        }

        /// <summary>
        /// Sends RESTART with a single try and ignores the outcome of the exchange. The link is
        /// then disposed so later operations reopen the port. SUCCESS is also returned when the
        /// port fails to open.
        /// </summary>
        public override Task<Result> Reboot(RebootLevel level, CancellationToken ct = default(CancellationToken))
        {
            if (!ct.CanBeCanceled)
                ct = tasks.Token;
            return Task<Result>.Factory.StartNew(() =>
            {
                if (serialComms == null || serialComms.IsDisposed)
                    serialComms = new SerialComms(connectionInfo.RemoteAddress);
                if (serialComms.open_or_dispose())
                {
                    // no need to check for ACK, since we won't receive one
                    serialComms.SendAndWaitForResponse(new Packet(Packet.Type.RESTART, 0x08000000, null), 1, 1000, ct);
                    // Disposing here makes the next operation build and open a new port rather
                    // than reuse this one.
                    serialComms.Dispose();
                    if (ct.IsCancellationRequested)
                        return Result.CANCELLED;
                }
                return Result.SUCCESS;
            }, ct);
        }

        public override Snmp.SnmpSet GetAvailableObjectList()
        {
            return base.GetAvailableObjectList();
        }

        public override bool HasAccess(string var, bool write)
        {
            return base.HasAccess(var, write);
        }
    }
}
