/*
 * Implements the ClockConnection operations for clocks that exchange BER-encoded messages with
 * SNMPv3-style authentication and privacy, over UDP or a serial link. Login first sends an
 * unauthenticated login to learn the clock's authentication and privacy methods, then derives keys
 * from the passwords and repeats the login signed. Every request passes through Exchange, which
 * builds the message with Build (encrypting and signing once the session is secured) and sends it
 * through Transfer. Exchange then checks and decrypts the answer and takes the clock's boots and
 * time from it, all under a lock, so only one message is in flight. Get and Set map keys to
 * numeric ids using metadata that RefreshMetadata loads from the clock's "info" file, and files
 * move in 1024-byte chunks addressed by offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Asn1Ber;
using Snmp;

namespace Comms
{
    // Session with a V3 clock: F0 messages over UDP 9997, or over the serial port that SerialProbe found (protocol 2).
    // The README's "Protocols" section describes the messages and their security.
    class ClockConnectionTNC : ClockConnection
    {
        public const int MessageVersion = 17;
        /// <summary>
        /// The largest UDP payload over IPv4; Build sends it as the message's maximum size field.
        /// </summary>
        public const int MaxMessage = 65507;
        /// <summary>
        /// Bits of the flags field: authentication adds a 12-byte HMAC, privacy replaces the PDU
        /// with its encryption, and Exchange sets reportable on every request and privacy only
        /// together with authentication.
        /// </summary>
        public const int FlagAuth = 1;
        public const int FlagPriv = 2;
        public const int FlagReportable = 4;
        /// <summary>
        /// Get sends at most this many object ids per message and splits larger requests.
        /// </summary>
        const int ObjectsPerMessage = 40;
        const int FileChunk = 1024;
        const int Port = 9997;

        private ObjectMetadata metadata = new ObjectMetadata();
        private UdpClient udp;
        private IPEndPoint remote;
        private SerialProbe serial;
        /// <summary>
        /// Serialises Open, Exchange and Close so the transport, message ids and clock time values
        /// are not used by two operations at once.
        /// </summary>
        private readonly object exchangeLock = new object();
        /// <summary>
        /// Message ids start from the tick count masked to 15 bits and are incremented for each
        /// message sent.
        /// </summary>
        private int messageId = Environment.TickCount & 0x7fff;
        /// <summary>
        /// Seed for the privacy salt, incremented for each encrypted message so no two messages
        /// from this process share a salt.
        /// </summary>
        private static long saltCounter = DateTime.Now.Ticks;
        private int timeout = 2000;
        private int retries = 3;

        private string user;
        private string authPassword;
        private string privPassword;
        private AuthenticationMethod authMethod;
        private PrivacyMethod privMethod;
        private byte[] authKey;
        private byte[] privKey;
        /// <summary>
        /// Set once the authenticated login has keys; while false, Exchange sends unauthenticated
        /// even when asked to authenticate.
        /// </summary>
        private bool secured;

        public ClockConnectionTNC(ClockConnectionInfo info)
        {
            connectionInfo = info;
        }

        /// <summary>One F0 message, decoded or to be encoded.</summary>
        internal class Message
        {
            public byte[] EngineId = new byte[0];
            public string User = "";
            public int Id;
            public uint Boots;
            public int Time;
            public int Flags;
            public byte[] AuthParams = new byte[0];
            public byte[] PrivParams = new byte[0];
            public BerElement Pdu;
            public byte[] EncryptedPdu;
            /// <summary>
            /// Offset in Raw of the 12-byte HMAC payload, or -1 until Parse finds it.
            /// </summary>
            public int AuthOffset = -1;
            /// <summary>
            /// The encoded message as sent or received; CheckHmac recomputes the HMAC over it.
            /// </summary>
            public byte[] Raw;
        }

        internal static byte[] Encode(BerElement top)
        {
            MemoryStream stream = new MemoryStream();
            BerEncoder encoder = new BerEncoder();
            foreach (BerElement p in top)
            {
                encoder.Encode(stream, p);
            }
            return stream.ToArray();
        }

        internal static BerElement DecodePdu(byte[] data)
        {
            // Only a constructed element, with bit 0x20 set in its tag byte, is accepted as a PDU.
            if (data == null || data.Length < 2 || (data[0] & 0x20) == 0)
            {
                return null;
            }
            // Reads the BER length: short form when the top bit is clear, otherwise the low bits
            // give 1 to 3 length bytes, so 82 01 2C means 300. The stream is then cut at the
            // element's end, and trailing bytes such as cipher padding are ignored.
            int len = data[1], pos = 2;
            if ((len & 0x80) != 0)
            {
                int n = len & 0x7f;
                if (n == 0 || n > 3 || data.Length < 2 + n)
                {
                    return null;
                }
                len = 0;
                for (int i = 0; i < n; i++)
                {
                    len = (len << 8) | data[pos++];
                }
            }
            if (pos + len > data.Length)
            {
                return null;
            }
            try
            {
                BerElement pdu = new BerDecoder().DecodeAll(new MemoryStream(data, 0, pos + len));
                // The decoder must consume exactly the declared length, so a PDU whose contents
                // disagree with its header is refused.
                if (pdu == null || pdu.Length != len)
                {
                    return null;
                }
                return pdu;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Encode a message, encrypting its PDU and filling in its HMAC when the flags ask for it.</summary>
        internal static byte[] Build(Message m, AuthenticationMethod am, byte[] aKey, PrivacyMethod pm, byte[] pKey)
        {
            BerElement seq = new BerElement(BerTag.SolrenorSequence);
            byte[] pdu = Encode(m.Pdu);
            if ((m.Flags & FlagPriv) != 0)
            {
                // The 8-byte salt comes from the incremented counter; for DES its first four bytes
                // are then replaced by the big-endian boots value.
                m.PrivParams = BitConverter.GetBytes(Interlocked.Increment(ref saltCounter));
                if (pm == PrivacyMethod.PRIV_DES)
                {
                    Array.Copy(BigEndian(m.Boots), m.PrivParams, 4);
                }
                // The PDU is encrypted before the sequence is assembled because the ciphertext
                // takes the PDU's place in it.
                pdu = Crypt(true, pm, pKey, m.Boots, m.Time, m.PrivParams, pdu);
            }
            // A 12-byte zero placeholder is encoded where the HMAC goes; the HMAC is then computed
            // over the whole message with those zeros and written into them.
            m.AuthParams = (m.Flags & FlagAuth) != 0 ? new byte[12] : new byte[0];

            seq.AddChild().Set((long)MessageVersion, BerTag.UniversalInteger);
            seq.AddChild().Set(m.EngineId, 0, (uint)m.EngineId.Length, BerTag.UniversalOctetString);
            seq.AddChild().Set(m.User ?? "", BerTag.UniversalOctetString);
            seq.AddChild().Set((long)m.Id, BerTag.UniversalInteger);
            seq.AddChild().Set((long)m.Boots, BerTag.UniversalInteger);
            seq.AddChild().Set((long)m.Time, BerTag.UniversalInteger);
            seq.AddChild().Set((long)MaxMessage, BerTag.UniversalInteger);
            seq.AddChild().Set((long)m.Flags, BerTag.UniversalInteger);
            seq.AddChild().Set(m.AuthParams, 0, (uint)m.AuthParams.Length, BerTag.UniversalOctetString);
            seq.AddChild().Set(m.PrivParams, 0, (uint)m.PrivParams.Length, BerTag.UniversalOctetString);
            // An empty octet string sits between the privacy parameters and the PDU; Parse reads
            // and drops it.
            seq.AddChild().Set("", BerTag.UniversalOctetString);
            if ((m.Flags & FlagPriv) != 0)
            {
                seq.AddChild().Set(pdu, 0, (uint)pdu.Length, BerTag.UniversalOctetString);
            }
            else
            {
                seq.AddChild(m.Pdu);
            }

            byte[] raw = Encode(seq);
            if ((m.Flags & FlagAuth) != 0)
            {
                // The encoded bytes are parsed again only to find where the placeholder landed,
                // since its offset depends on the lengths of the earlier fields.
                Message located = Parse(raw);
                byte[] mac = Hmac(am, aKey, raw);
                Array.Copy(mac, 0, raw, located.AuthOffset, 12);
                m.AuthParams = mac;
            }
            m.Raw = raw;
            return raw;
        }

        /// <summary>Decode a session message (one with a user name field); null if it is not one.</summary>
        internal static Message Parse(byte[] raw)
        {
            try
            {
                BerDecoder dec = new BerDecoder();
                MemoryStream s = new MemoryStream(raw);
                Message m = new Message();
                BerElement t;
                int version, flags;
                long boots;

                m.Raw = raw;
                // Fields are read in a fixed order: version (must be 17), engine id, user, message
                // id, boots, time, maximum size (read and dropped), flags, auth params, priv
                // params, an empty string, then the PDU. A missing field or one of the wrong type
                // makes the result null.
                if (dec.Decode(s, BerTag.SolrenorSequence) == null
                    || (t = dec.Decode(s, BerTag.UniversalInteger)) == null || !t.Get(out version) || version != MessageVersion
                    || (t = dec.Decode(s, BerTag.UniversalOctetString)) == null)
                {
                    return null;
                }
                m.EngineId = t.RawData ?? new byte[0];
                if ((t = dec.Decode(s, BerTag.UniversalOctetString)) == null || !t.Get(out m.User)
                    || (t = dec.Decode(s, BerTag.UniversalInteger)) == null || !t.Get(out m.Id)
                    || (t = dec.Decode(s, BerTag.UniversalInteger)) == null || !t.Get(out boots)
                    || (t = dec.Decode(s, BerTag.UniversalInteger)) == null || !t.Get(out m.Time)
                    || dec.Decode(s, BerTag.UniversalInteger) == null
                    || (t = dec.Decode(s, BerTag.UniversalInteger)) == null || !t.Get(out flags)
                    || (t = dec.Decode(s, BerTag.UniversalOctetString)) == null)
                {
                    return null;
                }
                m.Boots = (uint)boots;
                m.Flags = flags;
                m.AuthParams = t.RawData ?? new byte[0];
                // PayloadPos is where the auth parameters' contents begin in raw; CheckHmac zeroes
                // these 12 bytes there.
                m.AuthOffset = (int)t.PayloadPos;
                if ((t = dec.Decode(s, BerTag.UniversalOctetString)) == null)
                {
                    return null;
                }
                m.PrivParams = t.RawData ?? new byte[0];
                if (dec.Decode(s, BerTag.UniversalOctetString) == null)
                {
                    return null;
                }
                // The remaining bytes are copied out so that DecodePdu can check the PDU's length
                // against the end of the buffer.
                int start = (int)s.Position;
                byte[] rest = new byte[raw.Length - start];
                Array.Copy(raw, start, rest, 0, rest.Length);
                if ((m.Flags & FlagPriv) != 0)
                {
                    // An encrypted PDU arrives as an octet string and is kept as bytes for
                    // Exchange to decrypt after the HMAC check.
                    if ((t = dec.Decode(s, BerTag.UniversalOctetString)) == null)
                    {
                        return null;
                    }
                    m.EncryptedPdu = t.RawData ?? new byte[0];
                }
                else if ((m.Pdu = DecodePdu(rest)) == null)
                {
                    return null;
                }
                return m;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>True if the message's HMAC is the one made with this key.</summary>
        internal static bool CheckHmac(Message m, AuthenticationMethod am, byte[] aKey)
        {
            // A message without an auth field, with a field that is not 12 bytes, or checked with
            // no key fails, so an unsigned answer never passes.
            if (m.AuthOffset < 0 || m.AuthParams.Length != 12 || aKey == null)
            {
                return false;
            }
            byte[] copy = (byte[])m.Raw.Clone();
            // The HMAC was computed with its field zeroed, so the field is zeroed in a copy before
            // recomputing, and Raw stays unchanged.
            Array.Clear(copy, m.AuthOffset, 12);
            return Hmac(am, aKey, copy).SequenceEqual(m.AuthParams);
        }

        internal static byte[] Hmac(AuthenticationMethod am, byte[] key, byte[] data)
        {
            // Any method other than MD5 uses SHA-1, and the digest is cut to its first 12 bytes.
            HMAC h = am == AuthenticationMethod.AUTH_MD5 ? (HMAC)new HMACMD5(key) : new HMACSHA1(key);
            using (h)
            {
                return h.ComputeHash(data).Take(12).ToArray();
            }
        }

        static byte[] BigEndian(uint v)
        {
            return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>Encrypt or decrypt a PDU with the privacy key (DES-CBC or AES-128-CFB).</summary>
        internal static byte[] Crypt(bool encrypt, PrivacyMethod pm, byte[] key, uint boots, int time, byte[] salt, byte[] data)
        {
            // Both methods need at least 16 key bytes and an 8-byte salt; otherwise the result is
            // null, which DecodePdu in turn refuses.
            if (key == null || key.Length < 16 || salt == null || salt.Length != 8)
            {
                return null;
            }
            if (pm == PrivacyMethod.PRIV_DES)
            {
                byte[] iv = new byte[8];
                for (int i = 0; i < 8; i++)
                {
                    // DES takes the first 8 key bytes as its key and the next 8, XORed with the
                    // salt, as the IV.
                    iv[i] = (byte)(key[8 + i] ^ salt[i]);
                }
                if (!encrypt && data.Length % 8 != 0)
                {
                    return null;
                }
                byte[] input = data;
                // Plaintext is zero-padded to a multiple of 8 bytes, so 13 bytes become 16.
                // Ciphertext must already be a multiple of 8, and any padding stays in the
                // decrypted output for DecodePdu to ignore.
                if (encrypt && data.Length % 8 != 0)
                {
                    input = new byte[data.Length + 8 - data.Length % 8];
                    Array.Copy(data, input, data.Length);
                }
                using (DES des = DES.Create())
                {
                    des.Mode = CipherMode.CBC;
                    des.Padding = PaddingMode.None;
                    ICryptoTransform tr = encrypt ? des.CreateEncryptor(key.Take(8).ToArray(), iv) : des.CreateDecryptor(key.Take(8).ToArray(), iv);
                    return tr.TransformFinalBlock(input, 0, input.Length);
                }
            }
            if (pm == PrivacyMethod.PRIV_AES)
            {
                // CFB-128 built from single-block ECB encryption: the first feedback block is
                // boots and time, both big-endian, followed by the 8-byte salt, 16 bytes in all.
                byte[] feedback = BigEndian(boots).Concat(BigEndian((uint)time)).Concat(salt).ToArray();
                byte[] output = new byte[data.Length];
                byte[] stream = new byte[16];
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    ICryptoTransform tr = aes.CreateEncryptor(key.Take(16).ToArray(), new byte[16]);
                    for (int i = 0; i < data.Length; i += 16)
                    {
                        // Each key-stream block is the encryption of the feedback, and the same
                        // transform serves both directions.
                        tr.TransformBlock(feedback, 0, 16, stream, 0);
                        int n = Math.Min(16, data.Length - i);
                        for (int j = 0; j < n; j++)
                        {
                            output[i + j] = (byte)(data[i + j] ^ stream[j]);
                        }
                        // The next feedback is the ciphertext block, which is the output when
                        // encrypting and the input when decrypting. Only the last block can be
                        // partial, and the output is as long as the input.
                        if (n == 16)
                        {
                            Array.Copy(encrypt ? output : data, i, feedback, 0, 16);
                        }
                    }
                }
                return output;
            }
            return null;
        }

        /// <summary>The value of an object as the clock's INTEGER / OCTET / OID encodes it.</summary>
        internal static void EncodeValue(BerElement target, SnmpElement elt)
        {
            // Unset, absent or null-typed values are sent as BER NULL.
            if (elt == null || !elt.IsSet() || elt.BaseType == SnmpElement.Base.Null)
            {
                target.Clear(BerTag.UniversalNull);
            }
            else
            {
                target.Set(elt);
            }
        }

        /// <summary>An answer's value as the managed type of the object (null, or a SnmpElement.Error).</summary>
        internal static object DecodeValue(BerElement t, SnmpElement.Base type)
        {
            switch (t.Tag)
            {
                // The clock's special null tags become SnmpElement errors, with no-such-object and
                // no-such-instance both mapping to NoObject.
                case BerTag.NullNoSuchObject:
                case BerTag.NullNoSuchInstance:
                    return SnmpElement.Error.NoObject;
                case BerTag.NullEndOfMibView:
                    return SnmpElement.Error.EndOfMib;
                case BerTag.NullNoAccess:
                    return SnmpElement.Error.NoAccess;
                case BerTag.NullBadValue:
                    return SnmpElement.Error.BadValue;
                case BerTag.UniversalInteger:
                    {
                        long l;
                        t.Get(out l);
                        switch (type)
                        {
                            // The integer is narrowed to the object's base type, and a boolean is
                            // true only for 1, so 2 reads as false; other types get an int when
                            // the value fits, else a long.
                            case SnmpElement.Base.Boolean: return l == 1;
                            case SnmpElement.Base.Integer: return (int)l;
                            case SnmpElement.Base.Unsigned: return (uint)l;
                            case SnmpElement.Base.Unsigned64: return (ulong)l;
                            case SnmpElement.Base.Integer64: return l;
                            default: return (l >= int.MinValue && l <= int.MaxValue) ? (object)(int)l : l;
                        }
                    }
                case BerTag.UniversalOctetString:
                    {
                        byte[] raw = t.RawData ?? new byte[0];
                        string s;
                        t.Get(out s);
                        switch (type)
                        {
                            case SnmpElement.Base.Binary: return raw;
                            // An IP address must be exactly 4 bytes; any other length is returned
                            // as raw bytes.
                            case SnmpElement.Base.IPAddress: return raw.Length == 4 ? new IPAddress(raw) : (object)raw;
                            case SnmpElement.Base.Decimal:
                                {
                                    decimal d;
                                    // Decimal text is parsed with the invariant culture, so "12.5"
                                    // reads the same under every locale; text that does not parse
                                    // is returned as a string.
                                    return decimal.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? (object)d : s;
                                }
                            default: return s;
                        }
                    }
                case BerTag.UniversalOid:
                    {
                        List<uint> oid = new List<uint>();
                        t.Get(oid);
                        return oid.ToArray();
                    }
                // Any other tag yields null, which DoGet stores as an empty value of the object's
                // type.
                default:
                    return null;
            }
        }

        public override Result Open(ClockConnectionInfo info)
        {
            lock (exchangeLock)
            {
                // The previous transport is closed first, so Open always starts from a fresh
                // socket or serial port.
                CloseTransport();
                connectionInfo = info;
                try
                {
                    if (info.Protocol == ClockConnectionInfo.DeviceProtocol.Serial)
                    {
                        serial = new SerialProbe(info.RemoteAddress, info.Protocol);
                        if (!serial.open_or_dispose())
                        {
                            serial = null;
                            return Result.HARDWARE_ERROR;
                        }
                    }
                    else
                    {
                        IPEndPoint local = new IPEndPoint(IPAddress.Any, 0);
                        if (info.LocalAddress != null)
                        {
                            // Only the host part of the local address is used; anything after a
                            // colon is dropped.
                            local = Helpers.StringToEP(info.LocalAddress.Split(':')[0]);
                        }
                        remote = Helpers.StringToEP(info.RemoteAddress, Port);
                        udp = new UdpClient(local);
                        // In broadcast mode messages go to the IPv4 broadcast address on port
                        // 9997, and Transfer then accepts answers from any sender.
                        if (info.BroadcastOnly && BroadcastOK)
                        {
                            udp.EnableBroadcast = true;
                            remote = new IPEndPoint(IPAddress.Broadcast, Port);
                        }
                    }
                }
                catch (Exception)
                {
                    // A failure leaves no half-open transport, so IsOpen reports false afterwards.
                    CloseTransport();
                    return Result.HARDWARE_ERROR;
                }
            }
            return Result.SUCCESS;
        }

        public override bool IsOpen
        {
            get { return udp != null || serial != null; }
        }

        private void CloseTransport()
        {
            if (udp != null)
            {
                udp.Close();
                udp = null;
            }
            if (serial != null)
            {
                serial.Dispose();
                serial = null;
            }
        }

        // Send a message and wait for the answer with the same message id (other datagrams are passed over).
        private byte[] Transfer(byte[] raw, int id, int wait, CancellationToken ct)
        {
            if (serial != null)
            {
                // On a serial link the call blocks until the probe's task completes; the message
                // id is not checked here but by Exchange after parsing.
                return serial.SendAndWaitForResponse(raw, 1, wait, ct).Result;
            }
            udp.Send(raw, raw.Length, remote);
            DateTime end = DateTime.UtcNow.AddMilliseconds(wait);
            // Polls in 50 ms steps until the deadline or cancellation; Poll takes microseconds.
            while (!ct.IsCancellationRequested && DateTime.UtcNow < end)
            {
                if (udp.Client.Poll(50000, SelectMode.SelectRead))
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] answer;
                    try
                    {
                        answer = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    Message m;
                    // Datagrams from other addresses, unparseable ones and those with another
                    // message id are dropped, so a late answer to an earlier try is not taken for
                    // this one.
                    if ((remote.Address.Equals(IPAddress.Broadcast) || from.Address.Equals(remote.Address))
                        && (m = Parse(answer)) != null && m.Id == id)
                    {
                        return answer;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Send one PDU in the session and return the answer's PDU. The result is SUCCESS, or why there is no
        /// usable answer: no answer (TIMEOUT), a refused HMAC (AUTH_FAILURE), a report from the clock (its code).
        /// </summary>
        private Result Exchange(BerElement pdu, bool authenticate, CancellationToken ct, out BerElement answer, int wait = 0, int tries = 0)
        {
            answer = null;
            bool retried = false;
            lock (exchangeLock)
            {
                // The transport is reopened on demand, so Exchange works again after Close as long
                // as Open succeeds.
                if (!IsOpen && Open(connectionInfo) != Result.SUCCESS)
                {
                    return Result.HARDWARE_ERROR;
                }
                // Authentication is possible only after DoLogin has set secured; before that every
                // message goes unauthenticated.
                authenticate = authenticate && secured;
                for (int attempt = 0; attempt < (tries > 0 ? tries : retries); attempt++)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return Result.CANCELLED;
                    }
                    Message m = new Message();
                    m.EngineId = StringBytes(connectionInfo.ClockId);
                    // The user name goes on authenticated messages and on logins; other
                    // unauthenticated messages carry an empty user.
                    m.User = authenticate || pdu.Tag == BerTag.SolrenorLogin ? user : "";
                    // Masking keeps ids non-negative, and each try gets a new id, so answers to an
                    // earlier try are passed over.
                    m.Id = Interlocked.Increment(ref messageId) & 0x7fffffff;
                    m.Boots = connectionInfo.EngineBoots;
                    m.Time = connectionInfo.EngineTime;
                    // Privacy is requested only with authentication and only when the login named
                    // a privacy method.
                    m.Flags = FlagReportable | (authenticate ? FlagAuth : 0) | (authenticate && privMethod != PrivacyMethod.PRIV_NONE ? FlagPriv : 0);
                    m.Pdu = pdu;
                    byte[] raw = Build(m, authMethod, authKey, privMethod, privKey);
                    OnDebug(CommsDebugLevel.TX_MESSAGE_PRE, BitConverter.ToString(raw));

                    byte[] got;
                    try
                    {
                        got = Transfer(raw, m.Id, wait > 0 ? wait : timeout, ct);
                    }
                    catch (Exception)
                    {
                        // A transport error ends the exchange at once, without further tries.
                        return Result.HARDWARE_ERROR;
                    }
                    if (ct.IsCancellationRequested)
                    {
                        return Result.CANCELLED;
                    }
                    if (got == null)
                    {
                        // With no answer in time the next try sends a new message, up to tries or
                        // by default 3, after which TIMEOUT is returned.
                        continue;
                    }
                    OnDebug(CommsDebugLevel.RX_MESSAGE_PRE, BitConverter.ToString(got));

                    Message r = Parse(got);
                    if (r == null || r.Id != m.Id)
                    {
                        continue;
                    }
                    if ((r.Flags & FlagAuth) != 0)
                    {
                        // A signed answer is refused when the request was not signed or the HMAC
                        // does not match the key.
                        if (!authenticate || !CheckHmac(r, authMethod, authKey))
                        {
                            return Result.AUTH_FAILURE;
                        }
                        if ((r.Flags & FlagPriv) != 0)
                        {
                            // Decryption uses the boots, time and salt carried in the answer; a
                            // result that is not a well-formed PDU is reported as AUTH_FAILURE.
                            r.Pdu = DecodePdu(Crypt(false, privMethod, privKey, r.Boots, r.Time, r.PrivParams, r.EncryptedPdu));
                            if (r.Pdu == null)
                            {
                                return Result.AUTH_FAILURE;
                            }
                        }
                    }
                    else if (r.Pdu == null || (authenticate && r.Pdu.Tag != BerTag.SolrenorReport))
                    {
                        // An unsigned answer to a signed request is accepted only as a report.
                        return Result.AUTH_FAILURE;
                    }

                    if (r.Pdu.Tag == BerTag.SolrenorReport)
                    {
                        // A report's first child holds a Result code; a report without children
                        // counts as PROTOCOL_ERROR.
                        int code = (int)Result.PROTOCOL_ERROR;
                        if (r.Pdu.ChildCount > 0)
                        {
                            r.Pdu.Children[0].Get(out code);
                        }
                        // The resend does not use up a try, and only one is allowed per call, so a
                        // second RETRY report is returned to the caller as its code.
                        if ((Result)code == Result.RETRY && !retried)
                        {
                            // outside the clock's time window: take its boots and time and send again
                            retried = true;
                            connectionInfo.EngineBoots = r.Boots;
                            connectionInfo.EngineTime = r.Time;
                            attempt--;
                            continue;
                        }
                        return (Result)code;
                    }
                    if ((r.Flags & FlagAuth) != 0 || !authenticate)
                    {
                        connectionInfo.EngineBoots = r.Boots;
                        connectionInfo.EngineTime = r.Time;
                    }
                    answer = r.Pdu;
                    return Result.SUCCESS;
                }
            }
            return Result.TIMEOUT;
        }

        internal static byte[] StringBytes(string s)
        {
            // Each character becomes one byte, its code cut to the low 8 bits; "AB" gives 41 42.
            return s == null ? new byte[0] : s.Select(x => (byte)x).ToArray();
        }

        public override Task<Result> Login(string userName, string passwordAuth, string passwordPriv, CancellationToken ct = new CancellationToken())
        {
            return Task.Factory.StartNew(() => DoLogin(userName, passwordAuth, passwordPriv, ct));
        }

        private Result DoLogin(string userName, string passwordAuth, string passwordPriv, CancellationToken ct)
        {
            BerElement answer;
            int code;

            // Clearing secured makes the first login go unauthenticated, even after an earlier
            // successful login.
            secured = false;
            user = userName ?? "";

            Result r = Exchange(new BerElement(BerTag.SolrenorLogin), false, ct, out answer);
            if (r == Result.SUCCESS)
            {
                // The code in the login answer becomes the result, so the clock can answer
                // PASSWORD_CHANGE or a failure here.
                r = ReadLogin(answer, out code, out authMethod, out privMethod) ? (Result)code : Result.PROTOCOL_ERROR;
            }
            // With AUTH_NONE the unauthenticated login is the whole login, and the session stays
            // unsecured.
            if (r == Result.SUCCESS && authMethod != AuthenticationMethod.AUTH_NONE)
            {
                // Keys are localised to AuthID when it is set, otherwise to the clock id.
                byte[] engine = StringBytes(connectionInfo.AuthID ?? connectionInfo.ClockId);
                if (string.IsNullOrEmpty(passwordPriv))
                {
                    // Without its own privacy password, the authentication password also serves
                    // for privacy.
                    passwordPriv = passwordAuth;
                }
                authKey = LocalisePassword(authMethod, passwordAuth, engine);
                // Both keys are derived with the authentication method's hash.
                privKey = privMethod == PrivacyMethod.PRIV_NONE ? null : LocalisePassword(authMethod, passwordPriv, engine);
                if (authKey == null || (privMethod != PrivacyMethod.PRIV_NONE && privKey == null))
                {
                    r = Result.AUTH_FAILURE;
                }
                else
                {
                    secured = true;
                    // The second login is sent signed, and encrypted when privacy applies, so its
                    // success shows the keys match the clock's; the methods in this answer are not
                    // used.
                    r = Exchange(new BerElement(BerTag.SolrenorLogin), true, ct, out answer);
                    if (r == Result.SUCCESS)
                    {
                        AuthenticationMethod a;
                        PrivacyMethod p;
                        r = ReadLogin(answer, out code, out a, out p) ? (Result)code : Result.PROTOCOL_ERROR;
                    }
                }
            }
            // PASSWORD_CHANGE counts like success for keeping the passwords, and keeps the secured
            // state if the signed login reached it.
            if (r == Result.SUCCESS || r == Result.PASSWORD_CHANGE)
            {
                authPassword = passwordAuth;
                privPassword = passwordPriv;
            }
            else
            {
                secured = false;
                // On failure all stored credentials are dropped, so ReOpen will not log in again.
                user = authPassword = privPassword = null;
            }
            return r;
        }

        private static bool ReadLogin(BerElement answer, out int code, out AuthenticationMethod am, out PrivacyMethod pm)
        {
            code = 0;
            am = AuthenticationMethod.AUTH_NONE;
            pm = PrivacyMethod.PRIV_NONE;
            if (answer.Tag != BerTag.SolrenorLoginRes || answer.ChildCount < 3 || !answer.Children[0].Get(out code))
            {
                return false;
            }
            List<uint> a = new List<uint>(), p = new List<uint>();
            answer.Children[1].Get(a);
            answer.Children[2].Get(p);
            am = ObjectMetadata.OIDToAuthMethod(a.ToArray());
            pm = ObjectMetadata.OIDToPrivMethod(p.ToArray());
            return true;
        }

        public override bool CheckPassword(bool priv, string password)
        {
            // Compares with the password kept from the last successful login; the privacy one
            // equals the authentication password when none was given.
            return password == (priv ? privPassword : authPassword);
        }

        public override Task<Result> ReOpen(bool andLogin, CancellationToken ct)
        {
            return Task.Factory.StartNew(() =>
            {
                Result r = Open(connectionInfo);
                // Logs in again only when a stored user remains, since a failed login cleared it
                // and then only the transport is reopened.
                if (r == Result.SUCCESS && andLogin && user != null)
                {
                    r = DoLogin(user, authPassword, privPassword, ct);
                }
                return r;
            });
        }

        public override Task<Result> Close(CancellationToken ct = new CancellationToken())
        {
            return Task.Factory.StartNew(() =>
            {
                lock (exchangeLock)
                {
                    // A secured session sends a logout with one try and a 300 ms wait; its result
                    // is ignored and the transport is closed either way.
                    if (IsOpen && secured)
                    {
                        BerElement answer;
                        Exchange(new BerElement(BerTag.SolrenorLogout), true, ct, out answer, 300, 1);
                    }
                    secured = false;
                    CloseTransport();
                }
                return Result.SUCCESS;
            });
        }

        // The wire id: the ordering in the low 13 bits and the sub-device above them, as discovery's fields go.
        private uint ObjectId(string key, out ObjectInfo info, out ObjectName name)
        {
            name = new ObjectName(key);
            // A key with a negative sub-device index, unknown to the metadata, or with an ordering
            // of 0 or over 13 bits has no wire id and yields 0.
            if (name.SubDeviceIndex < 0 || !metadata.TryGetValue(name, out info) || info.Ordering == 0 || (info.Ordering & 0xFFFFE000) != 0)
            {
                info = null;
                return 0;
            }
            // For example, ordering 5 on sub-device 2 gives 5 | (2 << 13) = 16389.
            return info.Ordering | ((uint)name.SubDeviceIndex << 13);
        }

        public override Task<Result> Get(SnmpSet values, CancellationToken ct = new CancellationToken())
        {
            return Task.Factory.StartNew(() => DoGet(values, ct));
        }

        private Result DoGet(SnmpSet values, CancellationToken ct)
        {
            var wanted = new List<Tuple<string, uint, ObjectInfo, ObjectName>>();
            // The keys are copied to a list before the loop, which writes errors into the same
            // set.
            foreach (string key in values.Keys.ToList())
            {
                ObjectInfo info;
                ObjectName name;
                uint id = ObjectId(key, out info, out name);
                if (id == 0)
                {
                    // Keys without a wire id get NoObject and are not sent.
                    values.SetError(key, SnmpElement.Error.NoObject);
                }
                else
                {
                    wanted.Add(Tuple.Create(key, id, info, name));
                }
            }
            // Objects go 40 per message, so 95 objects take messages of 40, 40 and 15; the first
            // failing message ends Get, and values from earlier messages stay set.
            for (int i = 0; i < wanted.Count; i += ObjectsPerMessage)
            {
                var part = wanted.Skip(i).Take(ObjectsPerMessage).ToList();
                BerElement pdu = new BerElement(BerTag.SolrenorGet);
                foreach (var w in part)
                {
                    pdu.AddPair(w.Item2);
                }
                BerElement answer;
                Result r = Exchange(pdu, true, ct, out answer);
                if (r != Result.SUCCESS)
                {
                    return r;
                }
                if (answer.Tag != BerTag.SolrenorResult)
                {
                    return Result.PROTOCOL_ERROR;
                }
                // The answer is a flat list of id and value pairs, and a trailing odd child is
                // ignored.
                for (int c = 0; c + 1 < answer.ChildCount; c += 2)
                {
                    uint id;
                    answer.Children[c].Get(out id);
                    // Each returned id is matched within this batch, so an id requested under
                    // several keys fills each of them.
                    foreach (var w in part.Where(x => x.Item2 == id))
                    {
                        object v = DecodeValue(answer.Children[c + 1], w.Item3.BaseType);
                        if (v is SnmpElement.Error)
                        {
                            values.SetError(w.Item1, (SnmpElement.Error)v);
                        }
                        else
                        {
                            // A missing or null entry is created first so the answer can be stored
                            // under its key.
                            if (!values.ContainsKey(w.Item1) || values[w.Item1] == null)
                            {
                                values[w.Item1] = new SnmpElement(values, (SnmpElement)null);
                            }
                            SnmpElement e = values[w.Item1];
                            // Access and the ordering tag come from the metadata, access for the
                            // element's sub-device.
                            e.Access = w.Item3.GetAccess(w.Item4.SubDeviceIndex);
                            e.Tag = w.Item3.Ordering;
                            if (v == null)
                            {
                                // A value with an unrecognised tag leaves the element typed but
                                // without a value.
                                e.set_payload(w.Item3.BaseType, null);
                            }
                            else
                            {
                                e.Value = v;
                            }
                        }
                    }
                }
            }
            return Result.SUCCESS;
        }

        public override Task<Result> Set(SnmpSet values, CancellationToken ct = new CancellationToken())
        {
            // Forwards to the list overload in the set's enumeration order.
            return Set(values.ToList(), ct);
        }

        public override Task<Result> Set(List<KeyValuePair<string, SnmpElement>> values, CancellationToken ct = new CancellationToken())
        {
            return Task.Factory.StartNew(() =>
            {
                BerElement pdu = new BerElement(BerTag.SolrenorSet);
                foreach (var kv in values)
                {
                    ObjectInfo info;
                    ObjectName name;
                    uint id = ObjectId(kv.Key, out info, out name);
                    if (id == 0)
                    {
                        // One unknown key fails the whole Set before anything is sent.
                        return Result.BAD_OBJECT;
                    }
                    // Ids and values alternate as children of the Set PDU, the same pairing the
                    // Result PDU uses.
                    pdu.AddChild().Set((long)id, BerTag.UniversalInteger);
                    EncodeValue(pdu.AddChild(), kv.Value);
                }
                BerElement answer;
                Result r = Exchange(pdu, true, ct, out answer);
                // A delivered answer still fails when any object in it reports an error.
                return r == Result.SUCCESS ? ResultOf(answer) : r;
            });
        }

        /// <summary>SUCCESS, or the first object error in a Result PDU.</summary>
        private static Result ResultOf(BerElement answer)
        {
            if (answer.Tag != BerTag.SolrenorResult)
            {
                return Result.PROTOCOL_ERROR;
            }
            // Values sit at odd positions, and the first error found decides the result.
            for (int c = 1; c < answer.ChildCount; c += 2)
            {
                switch (answer.Children[c].Tag)
                {
                    case BerTag.NullNoSuchObject:
                    case BerTag.NullNoSuchInstance:
                        return Result.BAD_OBJECT;
                    case BerTag.NullNoAccess:
                        return Result.NO_ACCESS;
                    case BerTag.NullBadValue:
                        return Result.BAD_VALUE;
                }
            }
            return Result.SUCCESS;
        }

        public override Task<Result> RefreshMetadata(CancellationToken ct = new CancellationToken())
        {
            return Task.Factory.StartNew(() =>
            {
                // The object list comes from the clock's "info" file, and metadata is replaced
                // only after the whole file has arrived, so a failed refresh keeps the old list.
                var file = DoGetFile("info", ct);
                if (file.Item1 != Result.SUCCESS)
                {
                    return file.Item1;
                }
                ObjectMetadata m = new ObjectMetadata();
                m.ParseInfo(new MemoryStream(file.Item2));
                metadata = m;
                return Result.SUCCESS;
            });
        }

        public override Task<Result> PutFile(string filename, byte[] data, Func<string, int, int, bool> progress, CancellationToken ct = new CancellationToken())
        {
            return Task.Factory.StartNew(() =>
            {
                int offset = 0;
                // A do-while, so an empty file is still sent as one chunk with total length 0.
                do
                {
                    if (ct.IsCancellationRequested)
                    {
                        return Result.CANCELLED;
                    }
                    // A 2500-byte file goes as 1024, 1024 and 452 bytes at offsets 0, 1024 and
                    // 2048.
                    int n = Math.Min(FileChunk, data.Length - offset);
                    BerElement pdu = new BerElement(BerTag.SolrenorFilePut);
                    pdu.AddChild().Set(filename, BerTag.UniversalOctetString);
                    pdu.AddChild().Set((long)offset, BerTag.UniversalInteger);
                    pdu.AddChild().Set((long)data.Length, BerTag.UniversalInteger);
                    pdu.AddChild().Set(data, (uint)offset, (uint)n, BerTag.UniversalOctetString);
                    BerElement answer;
                    Result r = Exchange(pdu, true, ct, out answer);
                    int code = 0, held = 0;
                    if (r != Result.SUCCESS)
                    {
                        return r;
                    }
                    if (answer.Tag != BerTag.SolrenorFileRes || answer.ChildCount < 2 || !answer.Children[0].Get(out code)
                        || !answer.Children[1].Get(out held))
                    {
                        return Result.PROTOCOL_ERROR;
                    }
                    if ((Result)code != Result.SUCCESS)
                    {
                        return (Result)code;
                    }
                    // The clock reports how many bytes it holds, and anything other than the end
                    // of this chunk stops the transfer.
                    if (held != offset + n)
                    {
                        return Result.PROTOCOL_ERROR;
                    }
                    offset = held;
                    if (progress != null && !progress(null, offset, data.Length))
                    {
                        return Result.CANCELLED;
                    }
                } while (offset < data.Length);
                return Result.SUCCESS;
            });
        }

        private Tuple<Result, byte[]> DoGetFile(string filename, CancellationToken ct)
        {
            MemoryStream file = new MemoryStream();
            int total = 0;
            do
            {
                BerElement pdu = new BerElement(BerTag.SolrenorFileGet);
                pdu.AddChild().Set(filename, BerTag.UniversalOctetString);
                // Asks for up to 1024 bytes starting at the end of what has already been received.
                pdu.AddChild().Set((long)file.Length, BerTag.UniversalInteger);
                pdu.AddChild().Set((long)FileChunk, BerTag.UniversalInteger);
                BerElement answer;
                Result r = Exchange(pdu, true, ct, out answer);
                int code = 0, offset = 0;
                if (r != Result.SUCCESS)
                {
                    return Tuple.Create(r, (byte[])null);
                }
                // The file answer carries code, offset, total size and data in that order.
                if (answer.Tag != BerTag.SolrenorFileRes || answer.ChildCount < 4 || !answer.Children[0].Get(out code)
                    || !answer.Children[1].Get(out offset) || !answer.Children[2].Get(out total))
                {
                    return Tuple.Create(Result.PROTOCOL_ERROR, (byte[])null);
                }
                if ((Result)code != Result.SUCCESS)
                {
                    return Tuple.Create((Result)code, (byte[])null);
                }
                byte[] data = answer.Children[3].RawData ?? new byte[0];
                // The chunk must start exactly at the requested offset, and an empty chunk before
                // the total is reached would repeat the same request forever, so both end the
                // read.
                if (offset != file.Length || (data.Length == 0 && file.Length < total))
                {
                    return Tuple.Create(Result.PROTOCOL_ERROR, (byte[])null);
                }
                // The loop stops once the received length reaches the total from the latest
                // answer, after one answer when that total is 0.
                file.Write(data, 0, data.Length);
            } while (file.Length < total);
            return Tuple.Create(Result.SUCCESS, file.ToArray());
        }

        /// <summary>RFC 3414 A.2: the password hashed over 1 MB, then localised to the engine id.</summary>
        public static byte[] LocalisePassword(AuthenticationMethod method, string password, byte[] engineId)
        {
            // No key without an authentication method or with an empty password; DoLogin treats
            // the null as AUTH_FAILURE.
            if (method == AuthenticationMethod.AUTH_NONE || string.IsNullOrEmpty(password))
            {
                return null;
            }
            byte[] pw = Encoding.UTF8.GetBytes(password);
            byte[] buffer = new byte[1048576];
            // The password bytes are repeated to fill 1,048,576 bytes, so "abc" gives abcabc...
            // cut off at that length.
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = pw[i % pw.Length];
            }
            using (HashAlgorithm h = Digest(method))
            {
                byte[] ku = h.ComputeHash(buffer);
                // Localisation hashes the key, the engine id and the key again, so the result is
                // 16 bytes with MD5 and 20 with SHA-1.
                return h.ComputeHash(ku.Concat(engineId ?? new byte[0]).Concat(ku).ToArray());
            }
        }

        internal static HashAlgorithm Digest(AuthenticationMethod method)
        {
            return method == AuthenticationMethod.AUTH_MD5 ? (HashAlgorithm)MD5.Create() : SHA1.Create();
        }

        /// <summary>
        /// RFC 3414 5 keyChange: random || delta, where delta is the new key XOR digests chained from the old key and
        /// random. A privacy key is 16 bytes long; an authentication key is as long as the method's digest.
        /// </summary>
        public static byte[] GeneratePasswordChange(bool priv, AuthenticationMethod method, byte[] oldKey, byte[] newKey)
        {
            if (oldKey == null || newKey == null)
            {
                return null;
            }
            // A privacy change uses 16 bytes, and an authentication change uses the new key's
            // length, which is 16 for MD5 and 20 for SHA-1 keys from LocalisePassword.
            int len = priv ? 16 : newKey.Length;
            byte[] random = new byte[len];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            byte[] delta = new byte[len];
            using (HashAlgorithm h = Digest(method))
            {
                // The chain starts from the old key cut to len bytes, and each step hashes the
                // previous digest followed by random. The digest bytes are XORed with the new key
                // until len bytes are done, so a SHA-1 privacy change uses 16 of one 20-byte
                // digest.
                byte[] temp = oldKey.Take(len).ToArray();
                for (int done = 0; done < len; )
                {
                    temp = h.ComputeHash(temp.Concat(random).ToArray());
                    for (int j = 0; j < temp.Length && done < len; j++, done++)
                    {
                        delta[done] = (byte)(temp[j] ^ newKey[done]);
                    }
                }
            }
            // The result is random followed by delta, twice len bytes, which is 32 for a privacy
            // key.
            return random.Concat(delta).ToArray();
        }
    }
}
