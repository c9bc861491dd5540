// Stand-in for a Solrenor V3 clock (a device): its side of the session messages (ClockConnectionTNC's format),
// with its users and keys, its objects and info file, the files put to it, and its restart.
// Settings keys read here (all optional):
//   auth=sha|md5 (default sha), priv=aes|des|none (default aes)  the methods of its user admin (password Password)
//   change_password=1   the user must change the password at the next login (login answers PASSWORD_CHANGE)
//   dhcp=1              ipv4.dhcp.enable is true
//   reboot_ms=4000      how long the clock stays silent after system.restart = 255
//   chunk_delay_ms=0    delay before answering each piece of a file put (to watch a transfer)
//   insecure (1: no login needed), name, model: shared with Clock.cs
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Asn1Ber;
using Comms;

namespace FakeClock
{
    partial class Clock
    {
        class User
        {
            public string Name;
            public AuthenticationMethod Auth, NewAuth;
            public PrivacyMethod Priv;
            public byte[] AuthKey, PrivKey;
            public bool MustChange;
        }

        class Obj
        {
            public string Name, Type, Access;
            public uint Id;
            public BerElement Value;
        }

        readonly object sessionLock = new object();
        Dictionary<string, User> users;
        List<Obj> objects;
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly Dictionary<string, MemoryStream> incoming = new Dictionary<string, MemoryStream>();
        uint restarts;
        DateTime bootedAt = DateTime.UtcNow;
        DateTime silentUntil = DateTime.MinValue;
        string pendingFirmware;

        /// <summary>Engine boots: the boots setting plus the restarts since the clock started.</summary>
        internal uint SessionBoots { get { return EngineBoots + restarts; } }
        /// <summary>Engine time: seconds since the last (re)boot.</summary>
        internal int SessionTime { get { return (int)Math.Max(0, (DateTime.UtcNow - bootedAt).TotalSeconds); } }
        /// <summary>The first line of the firmware the clock rebooted into, or null.</summary>
        internal string FirmwareModel { get; private set; }
        /// <summary>True while the clock is rebooting: it answers nothing.</summary>
        internal bool Silent { get { return DateTime.UtcNow < silentUntil; } }

        /// <summary>A file put to the clock, or null.</summary>
        internal byte[] StoredFile(string name)
        {
            lock (sessionLock)
            {
                byte[] f;
                return files.TryGetValue(name, out f) ? f : null;
            }
        }

        int Setting(string key, int def)
        {
            return int.Parse(Settings.Get(key, def.ToString()));
        }

        void InitSession()
        {
            byte[] engine = ClockConnectionTNC.StringBytes(ClockId);
            var u = new User();
            u.Name = "admin";
            u.Auth = u.NewAuth = Settings.Get("auth", "sha") == "md5" ? AuthenticationMethod.AUTH_MD5 : AuthenticationMethod.AUTH_SHA;
            switch (Settings.Get("priv", "aes"))
            {
                case "des": u.Priv = PrivacyMethod.PRIV_DES; break;
                case "none": u.Priv = PrivacyMethod.PRIV_NONE; break;
                default: u.Priv = PrivacyMethod.PRIV_AES; break;
            }
            u.AuthKey = u.PrivKey = ClockConnectionTNC.LocalisePassword(u.Auth, "Password", engine);
            u.MustChange = Settings.Get("change_password", "0") == "1";
            users = new Dictionary<string, User> { { u.Name, u } };

            objects = new List<Obj>();
            Add("ipv4.dhcp.enable", "bol", "rw", 101, Settings.Get("dhcp", "0") == "1");
            Add("system.restart", "u8", "rw", 102, 0);
            Add("system.name", "str", "rw", 103, Settings.Get("name", "Clock"));
            Add("system.status", "str", "ro", 104, "Normal");
            Add("system.version", "str", "ro", 105, "");
            Add("system.security_policy.password_count", "e8", "rw", 110, 1);
            Add("system.security_policy.password.min_length", "u8", "rw", 111, 8);
            Add("system.security_policy.password.max_length", "u8", "rw", 112, 32);
            Add("system.security_policy.password.n_of_four", "u8", "rw", 113, 3);
            Add("system.security_policy.password.cant_contain_username", "bol", "rw", 114, true);
            Add("system.security_policy.flags", "u32", "rw", 115, 0);
            Add("system.engine_id.auth", "bin", "ro", 120, engine);
            Add("user.own.name", "str", "ro", 130, "");
            Add("user.own.auth_method", "e8", "ro", 131, 0);
            Add("user.own.new_auth_method", "e8", "rw", 132, 0);
            Add("user.own.priv_method", "e8", "ro", 133, 0);
            Add("user.own.auth_key_change", "bin", "rw", 134, new byte[0]);
            Add("user.own.must_change_password", "bol", "ro", 136, false);
        }

        void Add(string name, string type, string access, uint id, object value)
        {
            var o = new Obj { Name = name, Type = type, Access = access, Id = id, Value = new BerElement() };
            Put(o.Value, value);
            objects.Add(o);
        }

        static void Put(BerElement e, object value)
        {
            if (value is BerElement)
            {
                e.Clear(((BerElement)value).Tag);
                e.RawData = ((BerElement)value).RawData;
            }
            else if (value is bool)
                e.Set((bool)value ? 1L : 2L, BerTag.UniversalInteger);
            else if (value is int)
                e.Set((long)(int)value, BerTag.UniversalInteger);
            else if (value is string)
                e.Set((string)value, BerTag.UniversalOctetString);
            else
                e.Set((byte[])value, 0, (uint)((byte[])value).Length, BerTag.UniversalOctetString);
        }

        byte[] InfoFile()
        {
            var sb = new StringBuilder();
            foreach (var o in objects)
                sb.AppendFormat("{0},{1},,{2},0,{3}\n", o.Name, o.Type, o.Access, o.Id);
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>The clock's answer to one session message, or null to say nothing.</summary>
        byte[] HandleSession(byte[] request, IPEndPoint from)
        {
            int delay = 0;
            byte[] answer;
            lock (sessionLock)
            {
                if (Silent)
                    return null;
                if (users == null)
                    InitSession();
                answer = Answer(request, ref delay);
            }
            if (delay > 0)
                Thread.Sleep(delay);
            return answer;
        }

        byte[] Answer(byte[] request, ref int delay)
        {
            var m = ClockConnectionTNC.Parse(request);
            if (m == null || !m.EngineId.SequenceEqual(ClockConnectionTNC.StringBytes(ClockId)))
                return null;
            User u;
            users.TryGetValue(m.User, out u);
            bool insecure = Settings.Get("insecure", "0") == "1";
            bool secured = (m.Flags & ClockConnectionTNC.FlagAuth) != 0;
            BerElement pdu = m.Pdu;
            if (secured)
            {
                if (u == null || !HmacMatches(m, u))
                    return Report(m, Result.AUTH_FAILURE);
                if (m.Boots != SessionBoots || Math.Abs(m.Time - SessionTime) > 150)
                    return Report(m, Result.RETRY);
                if ((m.Flags & ClockConnectionTNC.FlagPriv) != 0)
                {
                    pdu = ClockConnectionTNC.DecodePdu(ClockConnectionTNC.Crypt(false, u.Priv, u.PrivKey, m.Boots, m.Time, m.PrivParams, m.EncryptedPdu));
                    if (pdu == null)
                        return Report(m, Result.AUTH_FAILURE);
                }
            }
            if (pdu == null)
                return null;

            var res = new BerElement();
            if (pdu.Tag == BerTag.SolrenorLogin)
            {
                res.Clear(BerTag.SolrenorLoginRes);
                Result code = Result.SUCCESS;
                if (secured && u.MustChange)
                    code = Result.PASSWORD_CHANGE;
                else if (!secured && u == null && !insecure)
                    code = Result.AUTH_FAILURE;
                res.AddChild().Set((long)code, BerTag.UniversalInteger);
                res.AddChild().Set(ObjectMetadata.AuthMethodToOID(u == null ? AuthenticationMethod.AUTH_NONE : u.Auth).ToList(), BerTag.UniversalOid);
                res.AddChild().Set(ObjectMetadata.PrivMethodToOID(u == null ? PrivacyMethod.PRIV_NONE : u.Priv).ToList(), BerTag.UniversalOid);
                return Reply(m, u, secured, res);
            }
            if (pdu.Tag == BerTag.SolrenorFileGet && Text(pdu, 0) == "info")
                return Reply(m, u, secured, FileGet(pdu));
            if (!secured && !insecure)
                return Report(m, Result.AUTH_FAILURE);

            Action after = null;
            switch (pdu.Tag)
            {
                case BerTag.SolrenorGet:
                    res.Clear(BerTag.SolrenorResult);
                    for (int i = 0; i + 1 < pdu.ChildCount; i += 2)
                    {
                        uint id;
                        pdu.Children[i].Get(out id);
                        res.AddChild().Set((long)id, BerTag.UniversalInteger);
                        var o = objects.FirstOrDefault(x => x.Id == id);
                        if (o == null)
                            res.AddChild(new BerElement(BerTag.NullNoSuchObject));
                        else
                            Put(res.AddChild(), Current(o, u));
                    }
                    break;
                case BerTag.SolrenorSet:
                    res = Set(pdu, u, out after);
                    break;
                case BerTag.SolrenorFilePut:
                    res = FilePut(pdu);
                    delay = Setting("chunk_delay_ms", 0);
                    break;
                case BerTag.SolrenorLogout:
                    res.Clear(BerTag.SolrenorResult);
                    break;
                default:
                    return Report(m, Result.PROTOCOL_ERROR);
            }
            byte[] reply = Reply(m, u, secured, res);
            if (after != null)
                after();
            return reply;
        }

        // The HMAC check, done here as the clock does it: HMAC-96 over the message with the field zeroed.
        static bool HmacMatches(ClockConnectionTNC.Message m, User u)
        {
            if (m.AuthParams.Length != 12)
                return false;
            byte[] copy = (byte[])m.Raw.Clone();
            Array.Clear(copy, m.AuthOffset, 12);
            using (HMAC h = u.Auth == AuthenticationMethod.AUTH_MD5 ? (HMAC)new HMACMD5(u.AuthKey) : new HMACSHA1(u.AuthKey))
                return h.ComputeHash(copy).Take(12).SequenceEqual(m.AuthParams);
        }

        byte[] Reply(ClockConnectionTNC.Message m, User u, bool secured, BerElement pdu)
        {
            var a = new ClockConnectionTNC.Message();
            a.EngineId = m.EngineId;
            a.User = m.User;
            a.Id = m.Id;
            a.Boots = SessionBoots;
            a.Time = SessionTime;
            a.Flags = secured ? ClockConnectionTNC.FlagAuth | (m.Flags & ClockConnectionTNC.FlagPriv) : 0;
            a.Pdu = pdu;
            return secured ? ClockConnectionTNC.Build(a, u.Auth, u.AuthKey, u.Priv, u.PrivKey)
                : ClockConnectionTNC.Build(a, AuthenticationMethod.AUTH_NONE, null, PrivacyMethod.PRIV_NONE, null);
        }

        byte[] Report(ClockConnectionTNC.Message m, Result code)
        {
            var pdu = new BerElement(BerTag.SolrenorReport);
            pdu.AddChild().Set((long)code, BerTag.UniversalInteger);
            return Reply(m, null, false, pdu);
        }

        static string Text(BerElement pdu, int child)
        {
            string s = null;
            if (pdu.ChildCount > child)
                pdu.Children[child].Get(out s);
            return s;
        }

        // the value the clock holds, per user for user.own.*
        object Current(Obj o, User u)
        {
            switch (o.Name)
            {
                case "system.version": return FirmwareModel ?? Settings.Get("model", "MULTISYNC 3.10r1");
                case "user.own.name": return u == null ? "" : u.Name;
                case "user.own.auth_method": return u == null ? 0 : (int)u.Auth;
                case "user.own.new_auth_method": return u == null ? 0 : (int)u.NewAuth;
                case "user.own.priv_method": return u == null ? 0 : u.Priv == PrivacyMethod.PRIV_DES ? 1 : u.Priv == PrivacyMethod.PRIV_AES ? 2 : 0;
                case "user.own.must_change_password": return u != null && u.MustChange;
            }
            return o.Value;
        }

        // A Set: every object is checked first; if one fails nothing is applied. `after` applies it once answered.
        BerElement Set(BerElement pdu, User u, out Action after)
        {
            var res = new BerElement(BerTag.SolrenorResult);
            var apply = new List<Tuple<Obj, BerElement>>();
            bool failed = false;
            after = null;
            for (int i = 0; i + 1 < pdu.ChildCount; i += 2)
            {
                uint id;
                pdu.Children[i].Get(out id);
                BerElement v = pdu.Children[i + 1];
                var o = objects.FirstOrDefault(x => x.Id == id);
                uint error = 0;
                long n;
                if (o == null)
                    error = BerTag.NullNoSuchObject;
                else if (o.Access != "rw" || (u != null && u.MustChange && !o.Name.StartsWith("user.own.")) || (u == null && o.Name.StartsWith("user.own.")))
                    error = BerTag.NullNoAccess;
                else if (v.Tag != (o.Type == "str" || o.Type == "bin" ? BerTag.UniversalOctetString : BerTag.UniversalInteger)
                    || (o.Type == "bol" && (!v.Get(out n) || (n != 1 && n != 2)))
                    || (o.Name == "user.own.auth_key_change" && (u == null || Length(v) != 2 * Digest(u.NewAuth))))
                    error = BerTag.NullBadValue;
                res.AddChild().Set((long)id, BerTag.UniversalInteger);
                res.AddChild(error != 0 ? new BerElement(error) : v);
                failed |= error != 0;
                apply.Add(Tuple.Create(o, v));
            }
            if (!failed)
                after = () => { foreach (var a in apply) Apply(a.Item1, a.Item2, u); };
            return res;
        }

        static int Length(BerElement v)
        {
            return v.RawData == null ? 0 : v.RawData.Length;
        }

        static int Digest(AuthenticationMethod m)
        {
            return m == AuthenticationMethod.AUTH_MD5 ? 16 : 20;
        }

        void Apply(Obj o, BerElement v, User u)
        {
            long n;
            v.Get(out n);
            switch (o.Name)
            {
                case "user.own.auth_key_change":
                    u.AuthKey = KeyChange(u.NewAuth, u.AuthKey, v.RawData);
                    u.Auth = u.NewAuth;
                    u.PrivKey = u.AuthKey;
                    u.MustChange = false;
                    break;
                case "system.restart":
                    if (n == 255)
                        Restart();
                    break;
                default:
                    o.Value = v;
                    break;
            }
        }

        // RFC 3414 keyChange, the clock's side: random || delta -> new key
        static byte[] KeyChange(AuthenticationMethod method, byte[] oldKey, byte[] change)
        {
            int len = change.Length / 2;
            byte[] key = new byte[len];
            byte[] temp = oldKey.Take(len).ToArray();
            using (HashAlgorithm h = method == AuthenticationMethod.AUTH_MD5 ? (HashAlgorithm)MD5.Create() : SHA1.Create())
            {
                for (int done = 0; done < len; )
                {
                    temp = h.ComputeHash(temp.Concat(change.Take(len)).ToArray());
                    for (int j = 0; j < temp.Length && done < len; j++, done++)
                        key[done] = (byte)(temp[j] ^ change[len + done]);
                }
            }
            return key;
        }

        void Restart()
        {
            restarts++;
            silentUntil = DateTime.UtcNow.AddMilliseconds(Setting("reboot_ms", 4000));
            bootedAt = silentUntil;
            if (pendingFirmware != null)
                FirmwareModel = pendingFirmware;
            pendingFirmware = null;
            incoming.Clear();
        }

        BerElement FileRes(Result code, long offset, long total, byte[] data)
        {
            var res = new BerElement(BerTag.SolrenorFileRes);
            res.AddChild().Set((long)code, BerTag.UniversalInteger);
            res.AddChild().Set(offset, BerTag.UniversalInteger);
            res.AddChild().Set(total, BerTag.UniversalInteger);
            res.AddChild().Set(data, 0, (uint)data.Length, BerTag.UniversalOctetString);
            return res;
        }

        BerElement FilePut(BerElement pdu)
        {
            string name = Text(pdu, 0);
            long offset, total;
            MemoryStream s;
            if (name == null || pdu.ChildCount < 4 || !pdu.Children[1].Get(out offset) || !pdu.Children[2].Get(out total))
                return FileRes(Result.PROTOCOL_ERROR, 0, 0, new byte[0]);
            if (offset == 0)
                incoming[name] = new MemoryStream();
            if (!incoming.TryGetValue(name, out s) || s.Length != offset)
                return FileRes(Result.BAD_VALUE, s == null ? 0 : s.Length, total, new byte[0]);
            byte[] data = pdu.Children[3].RawData ?? new byte[0];
            s.Write(data, 0, data.Length);
            if (s.Length >= total)
            {
                files[name] = s.ToArray();
                incoming.Remove(name);
                pendingFirmware = FirstLine(files[name]);
            }
            return FileRes(Result.SUCCESS, s.Length, total, new byte[0]);
        }

        static string FirstLine(byte[] data)
        {
            int end = Array.IndexOf(data, (byte)'\n');
            if (end <= 0 || end > 80 || data.Take(end).Any(b => b < 32 || b > 126))
                return null;
            return Encoding.ASCII.GetString(data, 0, end).Trim();
        }

        BerElement FileGet(BerElement pdu)
        {
            long offset, max;
            if (pdu.ChildCount < 3 || !pdu.Children[1].Get(out offset) || !pdu.Children[2].Get(out max))
                return FileRes(Result.PROTOCOL_ERROR, 0, 0, new byte[0]);
            byte[] file = InfoFile();
            offset = Math.Min(offset, file.Length);
            byte[] part = file.Skip((int)offset).Take((int)Math.Min(max, 4096)).ToArray();
            return FileRes(Result.SUCCESS, offset, file.Length, part);
        }
    }
}
