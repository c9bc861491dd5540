/*
 * Keeps a table of object specifications keyed by object name plus array index, filled from
 * comma-separated info files, from config sets, from a connection and from derived flag and
 * password entries. Each entry's Ordering acts as a numeric id: objIndex maps small nonzero
 * orderings back to names, and flagObjects holds the orderings of words that have single-bit child
 * flags. Both indexes are rebuilt lazily whenever Set or a constructor marks indexDirty.
 * GetFlagObjects uses them to expand a changed flag word into per-bit boolean entries and residual
 * fields, and SortSnmpSet uses Ordering to put a set in order by sub-device and ordering. Lookups
 * return copies of entries, so changes must go through Set.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Snmp;
using System.Net;

namespace Comms
{
/// <summary>
/// Cached representation of an object's specification. We use it for mapping objects: id to name, and name to id.
/// </summary>
internal class ObjectInfo
{
    /// <summary>
    /// Enumeration or flag labels as (value, label, separator) tuples. The separator is ':' for
    /// hints after ';' and is the '#' or ':' found in B(...) or E(...) lists.
    /// </summary>
    public List<Tuple<uint, string, char>> hints;
    
    /// <summary>
    /// Access for each sub-device, indexed by sub-device number; when null, GetAccess falls back to
    /// ReadOnly.
    /// </summary>
    public SnmpElement.AccessType[] access;
    public SnmpElement.Base BaseType { get; set; }
    public bool ReadOnly { get; set; }
    /// <summary>
    /// Numeric id of the object. Only nonzero values below 0x10000 are indexed by GetObjectName and
    /// kept by SortSnmpSet.
    /// </summary>
    public uint Ordering { get; set; }
    /// <summary>
    /// Ordering of the flag word this object is a bit of, or 0 when it is not a flag.
    /// </summary>
    public uint Parent { get; set; }
    /// <summary>
    /// Bit position within the parent word, used as a shift count in GetFlagObjects.
    /// </summary>
    public uint Bit { get; set; }
    public UInt32 VArrayLength { get; set; }
    public bool Enum { get; set; }
    public SnmpConstraints constraints;

    /// <summary>
    /// The defaults describe a read-only Null object with Ordering 0, which is neither indexed nor
    /// sorted.
    /// </summary>
    public ObjectInfo()
    {
        BaseType = SnmpElement.Base.Null;
        ReadOnly = true;
        Ordering = 0;
        Parent = 0;
        Bit = 0;
        VArrayLength = 0;
        Enum = false;
    }
    public ObjectInfo(SnmpElement.Base baseType, bool readOnly, UInt32 ordering)
    {
        BaseType = baseType;
        ReadOnly = readOnly;
        Ordering = ordering;
        Parent = 0;
        Bit = 0;
        VArrayLength = 0;
        Enum = false;
    }
    public ObjectInfo(SnmpElement.Base baseType, bool readOnly, UInt32 ordering, UInt32 parent, uint bit)
    {
        BaseType = baseType;
        ReadOnly = readOnly;
        Ordering = ordering;
        Parent = parent;
        Bit = bit;
        VArrayLength = 0;
        Enum = false;
    }
    /// <summary>
    /// Copies the access array but shares the hints list with the source, so editing the hints of a
    /// copy also changes the original.
    /// </summary>
    public ObjectInfo(ObjectInfo copy)
    {
        BaseType = copy.BaseType;
        ReadOnly = copy.ReadOnly;
        Ordering = copy.Ordering;
        Parent = copy.Parent;
        Bit = copy.Bit;
        Enum = copy.Enum;
        constraints = copy.constraints;
        VArrayLength = copy.VArrayLength;
        if (copy.access != null)
        {
            access = new SnmpElement.AccessType[copy.access.Length];
            Array.Copy(copy.access, access, copy.access.Length);
        }
        hints = copy.hints;
    }
    /// <summary>
    /// Uses the per-sub-device entry when the array covers that index. For example, an array of
    /// length 2 answers sub-devices 0 and 1, and higher sub-devices fall back to ReadOnly or
    /// ReadWrite from the ReadOnly flag.
    /// </summary>
    public SnmpElement.AccessType GetAccess(int subDevice)
    {
        if (access != null && access.Length > subDevice)
            return access[subDevice];
        else if (ReadOnly)
            return SnmpElement.AccessType.ReadOnly;
        else
            return SnmpElement.AccessType.ReadWrite;
    }
    /// <summary>
    /// Maps the SNMP base type to the CLR type used for its values; any unlisted base gives null,
    /// as Null does.
    /// </summary>
    public Type ManagedType {
        get
        {
            switch (BaseType)
            {
                case SnmpElement.Base.Null: return null;
                case SnmpElement.Base.Binary: return typeof(byte[]);
                case SnmpElement.Base.Boolean: return typeof(bool);
                case SnmpElement.Base.Decimal: return typeof(decimal);
                case SnmpElement.Base.Integer: return typeof(int);
                case SnmpElement.Base.Integer64: return typeof(Int64);
                case SnmpElement.Base.IPAddress: return typeof(IPAddress);
                case SnmpElement.Base.OID: return typeof(UInt32[]);
                case SnmpElement.Base.String: return typeof(string);
                case SnmpElement.Base.Unsigned: return typeof(UInt32);
                case SnmpElement.Base.Unsigned64: return typeof(UInt64);
            }
            return null;
        }
    }
}
internal class ObjectMetadata
{
    /// <summary>
    /// Entries keyed by name and array index. Lookups go through WithIndex, so the sub-device and
    /// prefix of the queried name are ignored.
    /// </summary>
    private Dictionary<ObjectName, ObjectInfo> data = new Dictionary<ObjectName, ObjectInfo>();
    /// <summary>
    /// Maps an ordering to its name, only for orderings whose top 16 bits are zero. It is stale
    /// until UpdateObjectIndex runs.
    /// </summary>
    private Dictionary<UInt32, ObjectName> objIndex = new Dictionary<UInt32, ObjectName>();
    /// <summary>
    /// Orderings of parent words that at least one entry names as its Parent.
    /// </summary>
    private SortedSet<UInt32> flagObjects = new SortedSet<UInt32>();
    /// <summary>
    /// Set when entries are added or when their Ordering, Parent or Bit change; readers rebuild
    /// both indexes before use.
    /// </summary>
    private bool indexDirty = true;

    public ObjectMetadata()
    {
    }
    /// <summary>
    /// Makes a deep copy of every entry and leaves the indexes dirty, so they are rebuilt on first
    /// lookup.
    /// </summary>
    public ObjectMetadata(ObjectMetadata copy)
    {
        foreach (KeyValuePair<ObjectName, ObjectInfo> pair in copy.data)
            data.Add(new ObjectName(pair.Key.Full), new ObjectInfo(pair.Value));
        indexDirty = true;
    }
    /// <summary>
    /// Occasionally we encounter an object that has too much protection from SNMP (array overflow for instance)
    /// so we might need to reset the access rights.
    /// </summary>
    public bool ResetAccess()
    {
        // Clearing the arrays makes every entry's GetAccess fall back to its ReadOnly flag.
        foreach (KeyValuePair<ObjectName, ObjectInfo> info in data)
            info.Value.access = null;
        return false;
    }
    private void UpdateObjectIndex()
    {
        objIndex.Clear();
        flagObjects.Clear();
        foreach (KeyValuePair<ObjectName, ObjectInfo> info in data)
        {
            // Holds the top 16 bits of Ordering. An entry gets a reverse-lookup slot only when
            // these are zero and the ordering is nonzero, so 0x0123 is indexed and 0x00010005 is
            // not.
            UInt32 lev = (info.Value.Ordering >> 16);

            if (lev == 0 && info.Value.Ordering != 0)
                if (objIndex.ContainsKey(info.Value.Ordering))
                {
                    // When two entries share an ordering, the one enumerated later replaces the
                    // earlier one.
                    if (objIndex[info.Value.Ordering] != info.Key)

                        objIndex[info.Value.Ordering] = info.Key;
                }
                else
                    objIndex.Add(info.Value.Ordering, info.Key);
            // Parent holds the ordering of the flag word, so this set is matched against the ids
            // passed to GetFlagObjects.
            if (info.Value.Parent != 0 && !flagObjects.Contains(info.Value.Parent))
                flagObjects.Add(info.Value.Parent);
        }
        indexDirty = false;
    }

    /// <summary>
    /// Adds a read-only flag entry for one bit only when the parent is known, the name is new and
    /// the parent is not itself a flag. The flag's Parent is set to the parent's Ordering, which is
    /// how GetFlagObjects finds it.
    /// </summary>
    public void DescribeFlag(string parent, Byte bit, string name)
    {
        ObjectInfo parentInfo;

        if (data.TryGetValue(parent, out parentInfo) &&
            !ContainsKey(name) &&
            parentInfo.Parent == 0)
        {
            Set(name, new ObjectInfo
            {
                BaseType = SnmpElement.Base.Integer,
                Bit = bit,
                Parent = parentInfo.Ordering,
                ReadOnly = true,
                Ordering = FakeObjects.Bit(parentInfo.Ordering, bit) 
            });
        }
    }
    /// <summary>
    /// Expands a change to flag word id on sub-device index into per-bit entries. It returns null
    /// when id has no flags, and otherwise a set that may be empty.
    /// </summary>
    public SnmpSet GetFlagObjects(uint id, int index, uint changes, uint value)
    {
        SnmpSet r = null;

        if (indexDirty)
            UpdateObjectIndex();

        if (!flagObjects.Contains(id))
            return r;
        if (r == null)
            r = new SnmpSet();
        foreach (KeyValuePair<ObjectName, ObjectInfo> flag in
            data.Where(x => x.Value.Parent == id))
        {
            // Only bits set in changes produce an entry, whose value is that bit of value. For
            // example, Bit 2 with changes 0x5 and value 0x4 gives true.
            if ((changes & (1 << (int)flag.Value.Bit)) != 0)
            {
                ObjectName name = new ObjectName(flag.Key.Full);
                
                name.SubDeviceIndex = index;
                r.Set(name.Full, ((value & (1 << (int)flag.Value.Bit)) != 0), flag.Value.GetAccess(index));
            }
            // Each described flag bit is cleared from value whether it changed or not, so only
            // bits without a named flag remain.
            value &= ~(1u << (int)flag.Value.Bit);
        }
        
        // if there are any remaining bits, generate residual. These can be of the form snmp.flags
        // which decodes into SNMP privileges or user.flags, which decodes into status.

        value &= changes;
        // For snmp.flags, a leftover value of 0x0600 gives maximum_authenticated_access 2 from
        // bits 8-9 and maximum_unauthenticated_access 1 from bits 10-11.
        if (value != 0)
        {
            // This is a fresh copy from the index, so setting its sub-device does not alter the
            // stored name.
            ObjectName parent = GetObjectName(id);

            parent.SubDeviceIndex = index;
            if (parent.NameOnly == "snmp.flags")
            {
                // The derived names keep the parent's prefix, sub-device and array index but
                // replace its name.
                r.Set(new ObjectName(parent,"snmp.maximum_authenticated_access").Full,(value & (3u << 8)) >> 8, SnmpElement.AccessType.ReadWrite);
                r.Set(new ObjectName(parent,"snmp.maximum_unauthenticated_access").Full, (value & (3u << 10)) >> 10, SnmpElement.AccessType.ReadWrite);
            }
            else if (parent.NameOnly == "user.flags")
            {
                // user.flags splits into status bits 0-7, then 4-bit fields at bits 8, 12 and 16.
                // For example, 0x21304 gives status 4, auth 3, new_auth 1 and priv 2.
                r.Set(new ObjectName(parent,"user.flag_status").Full,(value & (255u << 0)) >> 0, SnmpElement.AccessType.ReadOnly);
                r.Set(new ObjectName(parent,"user.flag_auth").Full, (value & (0x0Fu << 8)) >> 8, SnmpElement.AccessType.ReadOnly);
                r.Set(new ObjectName(parent,"user.flag_new_auth").Full, (value & (0x0Fu << 12)) >> 12, SnmpElement.AccessType.ReadOnly);
                r.Set(new ObjectName(parent,"user.flag_priv").Full, (value & (0x0Fu << 16)) >> 16, SnmpElement.AccessType.ReadOnly);
            }
            else
                r.Set(String.Format("{0}.residual_flags",parent.Full), value, SnmpElement.AccessType.ReadOnly);
        }
        return r;
    }

    /// <summary>
    /// Returns a new copy so callers may change it freely, or null when no indexed entry has that
    /// ordering.
    /// </summary>
    public ObjectName GetObjectName(uint id)
    {
        if (indexDirty)
            UpdateObjectIndex();

        ObjectName orig = null;

        if (!objIndex.TryGetValue(id, out orig))
            return null;

        return new ObjectName(orig.Full);
    }

    /// <summary>
    /// DescribeFlag ignores parents not yet in data, so these calls only take effect for words
    /// already described when they run.
    /// </summary>
    public bool UpdateFromConnection(ClockConnection conn)
    {
        conn.UpdateObjectMetadata(this);
        DescribeFlag("system.security_policy.flags", 0, "system.security_policy.flag.insecure");
        DescribeFlag("system.security_policy.flags", 1, "system.security_policy.flag.request_insecure");
        DescribeFlag("system.security_policy.flags", 3, "system.security_policy.flag.hke_upgrade_done");
        DescribeFlag("system.security_policy.flags", 4, "system.security_policy.flag.frp_unavailable");
        DescribeFlag("clock.options", 2, "clock.option.force_sync");
        DescribeFlag("clock.options", 4, "clock.option.save_gps_settings");
        DescribeFlag("clock.options", 7, "clock.option.gps_warm_starts");
        DescribeFlag("clock.options", 10, "clock.option.dst_change_time_is_tai");
        DescribeFlag("clock.options", 15, "clock.option.supplementary_frequency_reference");
        DescribeFlag("clock.options", 16, "clock.option.redundant_slaves");
        DescribeFlag("config.flags", 0, "config.flag.allow_guest");
        DescribeFlag("config.flags", 6, "config.flag.single_password");
        DescribeFlag("config.flags", 10, "config.flag.send_tcg_defaults");
        DescribeFlag("ptp.flags", 23, "ptp.flag.no_delay_calculation");
        DescribeFlag("snmp.flags", 7, "snmp.flag.config_updated");
        DescribeFlag("rcm_emu.security_options", 0, "rcm_emu.enable_security");
        DescribeFlag("rcm_emu.security_options", 1, "rcm_emu.change_password");
        DescribeFlag("rcm_emu.security_options", 2, "rcm_emu.write_check");
        DescribeFlag("rcm_emu.security_options", 3, "rcm_emu.block_broadcasts");
        // Groups 1 to 8 each get bits 1 and 15 of their own group.flags word.
        for (int groupIndex = 1; groupIndex < 9; groupIndex++)
        {
            DescribeFlag(String.Format("group.flags.{0}", groupIndex),
                    1, String.Format("group.flag.supervisor.{0}", groupIndex));
            DescribeFlag(String.Format("group.flags.{0}", groupIndex),
                    15, String.Format("group.flag.factory_defaults.{0}", groupIndex));
        }
        return true;
    }
    /// <summary>
    /// Derives password and login-banner entries from existing ones; nothing is added when the
    /// source entries are absent.
    /// </summary>
    public void AddFakeObjects()
    {
        ObjectInfo oi;

        if (data.TryGetValue("user.admin.auth_key_change.1", out oi))
        {
            // Takes the highest array index among auth_key_change entries, with other names
            // counting as 0. For example, indexes 1 to 3 give m = 3.
            int m = data.Max(x => x.Key.NameOnly == "user.admin.auth_key_change" ?x.Key.ArrayIndex:0);

            for (UInt32 i = 1; i <= m; i++)
            {
                ObjectInfo info;

                // Each i gets orderings 1+2i and 2+2i, so i=1 uses 3 and 4 and i=2 uses 5 and 6,
                // which leaves 1 free for the login banner below.
                info = new ObjectInfo(oi) { Ordering = FakeObjects.Users(1 + i * 2) };
                Set(String.Format("user.admin.auth_password.{0}", i), info);
                info = new ObjectInfo(oi) { Ordering = FakeObjects.Users(2 + i * 2) };
                Set(String.Format("user.admin.priv_password.{0}", i), info);
            }
        }
        if (data.TryGetValue("file.size.user", out oi))
        {
            // Copies the file-size entry's type, but makes the banner writable.
            ObjectInfo info = new ObjectInfo(oi)
            {
                Ordering = FakeObjects.Users(1),
                ReadOnly = false
            };
            Set("system.login_banner", info);
        }
    }
    /// <summary>
    /// Registers unknown objects seen in a set, using each value's base type and access. Only
    /// sub-device 0 names are taken, and Ordering stays 0, so these never appear in the index or in
    /// SortSnmpSet output.
    /// </summary>
    public void AddConfigObjects(SnmpSet set)
    {
        foreach (KeyValuePair<string, SnmpElement> item in set)
        {
            ObjectName n = new ObjectName(item.Key);
            if (n.SubDeviceIndex == 0 && !ContainsKey(n.WithIndex))
            {
                ObjectInfo info = new ObjectInfo();

                if (item.Value.Access == SnmpElement.AccessType.ReadWrite)
                    info.ReadOnly = false;
                else
                    info.ReadOnly = true;
                info.BaseType = item.Value.BaseType;
                Set(n.WithIndex, info);
            }
        }
    }
    /// <summary>
    /// Parses SNMP compliant infofiles to use for parsing the basetypes and access rights of objects.
    /// </summary>
    public bool ParseInfo(Stream input)
    {
        // Each line holds comma fields read as name, type code, subtype, access, ordering in field
        // 5, then attributes from field 6 on. Every non-empty line needs at least six fields, or
        // indexing parts[5] throws.
        StreamReader sr = new StreamReader(input);
        string line;

        while ((line = sr.ReadLine()) != null)
        {
            if (line.Length == 0)
                continue;
            int point = line.IndexOf(';');
            string[] hints = null;
            string[] parts = null;

            // Everything after the first ';' is the hint list. For example,
            // "a,i32,x,rw,y,12;low:0,high:1" gives parts ending at "12" and the hints "low:0" and
            // "high:1".
            if (point > -1)
            {
                hints = line.Substring(point + 1).Split(',');
                parts = line.Substring(0, point).Split(',');
            }
            else
                parts = line.Split(',');
            SnmpElement.Base baseType = SnmpElement.Base.Null;

            bool ro = true;
            // Unknown access codes leave the object read-only.
            switch (parts[3])
            {
                case "ro": ro = true; break;
                case "rw": ro = false; break;
                case "na": ro = true; break;
            }
            // Signed and unsigned widths each collapse to one base type, e8 to e32 are read as
            // Unsigned, and unknown codes stay Null.
            switch (parts[1])
            {
                case "i8": case "i16": case "i32": baseType = SnmpElement.Base.Integer; break;
                case "i64": baseType = SnmpElement.Base.Integer64; break;
                case "u8": case "u16": case "u32": baseType = SnmpElement.Base.Unsigned; break;
                case "u64": baseType = SnmpElement.Base.Unsigned64; break;
                case "e8": case "e16": case "e32": baseType = SnmpElement.Base.Unsigned; break;
                case "bol": baseType = SnmpElement.Base.Boolean; break;
                case "str": baseType = SnmpElement.Base.String; break;
                case "bin":
                    // Only "ip" changes the base; every other bin subtype is Binary.
                    switch (parts[2])
                    {
                        case "ip": baseType = SnmpElement.Base.IPAddress; break;
                        case "rvn": baseType = SnmpElement.Base.Binary; break;
                        default: baseType = SnmpElement.Base.Binary; break;
                    }
                    break;
                case "oid": baseType = SnmpElement.Base.OID; break;
                default: break;
            }
            ObjectInfo info = new ObjectInfo();
            List<Tuple<uint, string, char>> pairs = null;
            uint orderVal = 0, varArray = 0;

            // An unparsable ordering leaves 0, so the object is neither indexed nor sorted.
            if (UInt32.TryParse(parts[5], out orderVal))
                info.Ordering = orderVal;
            for (int i = 6; i < parts.Length; i++)
            {
                // "F(12:3)" is trimmed of the F, brackets and spaces to "12:3", which gives Parent
                // 12 and Bit 3. If either number fails to parse, the object gets no parent.
                if (parts[i].StartsWith("F("))
                {
                    var getParent = parts[i].Trim(new char[] { '(', ')', ' ', 'F' }).Split(':').Select(x => x.Trim());
                    uint parent, bit;

                    if (UInt32.TryParse(getParent.First(), out parent) && UInt32.TryParse(getParent.Last(), out bit))
                    {
                        info.Parent = parent;
                        info.Bit = bit;
                    }
                }
                // flag style enum is treated as before. 
                else if (parts[i].StartsWith("B(") || parts[i].StartsWith("E("))
                {
                    try
                    {
                        // "E(off:0|on:1)" yields (0,"off",':') and (1,"on",':'), and each item
                        // uses its first '#' or ':' as the separator. An item with no separator or
                        // no number throws, which discards the whole list.
                        pairs =
                            (from x in parts[i]
                                    .Substring(2, (parts[i].LastIndexOf(')') - 2))
                                    .Split('|')
                             let sep = x.First(y => y == '#' || y == ':')
                             let sp = x.Split(sep)
                             select new Tuple<UInt32, string, char>(
                                UInt32.Parse(sp.Last().Trim()), sp.First().Trim(), sep
                                )).ToList();
                        // E(...) marks an enum and drops any ';' hints, so its own pairs become
                        // the hints. B(...) keeps the ';' hints, which then take priority.
                        if (parts[i].StartsWith("E("))
                        {
                            info.Enum = true;
                            hints = null;
                        }
                    }
                    catch 
                    {
                        pairs = null;
                    }
                }
                else if (parts[i].StartsWith("A("))
                {
                    // "A(16)" sets VArrayLength to 16; anything unparsable is ignored.
                    if (uint.TryParse(parts[i].Substring(2, (parts[i].LastIndexOf(')') - 2)), out varArray))
                        info.VArrayLength = varArray;
                }
            }
            info.BaseType = baseType;
            info.ReadOnly = ro;
            // ';' hints take priority over B/E pairs and always mark the object as an enum, even
            // when none of them parse. Each hint is name:value, such as low:3 giving value 3 and
            // label low, with quotes and spaces trimmed from the label.
            if (hints != null)
            {
                info.hints = new List<Tuple<UInt32, string, char>>();
                foreach (string hint in hints)
                {
                    string[] pair = hint.Split(':');
                    UInt32 val;
                    if (pair.Length > 1 && UInt32.TryParse(hint.Substring(pair.First().Length + 1).Trim(), out val))
                        info.hints.Add(new Tuple<UInt32, string, char>(
                            val, pair.First().Trim(new char[] { ' ', '\"' }), ':'));
                }
                info.Enum = true;
            }
            else if (pairs != null)
                info.hints = pairs;
            // Constraints are built from the B/E pairs only, not from ';' hints.
            info.constraints = SnmpElement.CommonConstraints(parts[0], info.Enum, pairs);
            // Set merges into an existing entry of the same name rather than replacing it.
            Set(parts[0], info);
        }
        return false;
    }
    /// <summary>
    /// Hands back a copy, so edits reach the table only through Set.
    /// </summary>
    public bool TryGetValue(ObjectName name, out ObjectInfo info)
    {
        ObjectInfo value;

        if (data.TryGetValue(name.WithIndex, out value))
        {
            info = new ObjectInfo(value);
            return true;
        }
        info = null;
        return false;
    }
    public bool ContainsKey(ObjectName id)
    {
        return data.ContainsKey(id.WithIndex);
    }
    /// <summary>
    /// A name that is not present gives false.
    /// </summary>
    public bool Remove(ObjectName name)
    {
        try { return data.Remove(name.WithIndex); } 
        catch { return false; }
    }
    /// <summary>
    /// Existing entries are updated in place, and a Parent of UInt32.MaxValue leaves the current
    /// Parent and Bit unchanged. Returns true only when a new entry is added.
    /// </summary>
    public bool Set(ObjectName name, ObjectInfo info)
    {
        ObjectInfo v;

        if (data.TryGetValue(name.WithIndex, out v))
        {
            // ToArray copies the array so the stored entry does not share the caller's array.
            SnmpElement.AccessType[] access = (info.access == null) ? null : info.access.ToArray();

            v.ReadOnly = info.ReadOnly;
            v.access = access;
            v.BaseType = info.BaseType;
            v.constraints = info.constraints;
            v.hints = info.hints;
            v.Enum = info.Enum;
            v.VArrayLength = info.VArrayLength;
            if (info.Parent != v.Parent || info.Bit != v.Bit)
            {
                if (info.Parent < UInt32.MaxValue)
                {
                    indexDirty = true;
                    v.Parent = info.Parent;
                    v.Bit = info.Bit;
                }
            }
            if (info.Ordering != v.Ordering)
            {
                indexDirty = true;
                v.Ordering = info.Ordering;
            }
        }
        else
        {
            data.Add(name.WithIndex, new ObjectInfo(info));
            indexDirty = true;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Unknown objects count as read-only.
    /// </summary>
    public bool GetReadOnly(ObjectName id)
    {
        ObjectInfo info;


        if (!data.TryGetValue(id.WithIndex, out info))
            return true;
        return info.ReadOnly;
    }
    /// <summary>
    /// Unknown objects give None rather than a read-only default.
    /// </summary>
    public SnmpElement.AccessType GetAccess(ObjectName id, int dev)
    {
        ObjectInfo info;

        if (data.TryGetValue(id.WithIndex, out info))
            return info.GetAccess(dev);
        return SnmpElement.AccessType.None;
    }
    public SnmpElement.Base GetBaseType(ObjectName id)
    {
        ObjectInfo info;

        if (data.TryGetValue(id.WithIndex, out info))
            return info.BaseType;
        return SnmpElement.Base.Null;
    }
    public System.Type GetType(ObjectName id)
    {
        ObjectInfo info;

        if (data.TryGetValue(id.WithIndex, out info))
            return info.ManagedType;
        return null;
    }
    /// <summary>
    /// Returns entries ordered by sub-device, then by Ordering. Inputs are dropped when their name
    /// is unknown, when their Ordering is 0 or has upper 16 bits set, or, with filter, when they
    /// are not ReadWrite on their sub-device.
    /// </summary>
    public List<KeyValuePair<string,SnmpElement>> SortSnmpSet(IEnumerable<KeyValuePair<string,SnmpElement>> input, bool filter)
    {
        SortedList<UInt32, KeyValuePair<string,SnmpElement>> r = new SortedList<UInt32, KeyValuePair<string,SnmpElement>>();

        foreach (KeyValuePair<String,SnmpElement> kv in input)
        {
            uint key = kv.Value.Tag;
            ObjectInfo info;
            ObjectName kvName = new ObjectName(kv.Key);

            if (data.TryGetValue(kvName.WithIndex, out info))
            {
                if (filter && info.GetAccess(kvName.SubDeviceIndex) != SnmpElement.AccessType.ReadWrite)
                    continue;
                if (info.Ordering == 0 || (info.Ordering & 0xFFFF0000) > 0)
                    continue;
                key = info.Ordering;
                // The sub-device goes into the top byte, so ordering 0x0123 on device 2 sorts as
                // 0x02000123, after every device 0 and 1 entry. Two inputs mapping to the same key
                // make SortedList.Add throw.
                key |= (uint)(kvName.SubDeviceIndex << 24);
                r.Add(key, new KeyValuePair<string, SnmpElement>(kv.Key, kv.Value));
            }
        }
        return new List<KeyValuePair<string, SnmpElement>>(r.Values);
    }
    /// <summary>
    /// Builds SNMPv3 USM authentication protocol OIDs, with last arc 2 for MD5, 3 for SHA and 1 for
    /// none.
    /// </summary>
    public static UInt32[] AuthMethodToOID(AuthenticationMethod auth)
    {
        UInt32[] r = { 1, 3, 6, 1, 6, 3, 10, 1, 1, 0 };

        switch (auth)
        {
            case AuthenticationMethod.AUTH_MD5: r[9] = 2; break;
            case AuthenticationMethod.AUTH_SHA: r[9] = 3; break;
            default: r[9] = 1; break;
        }
        return r;
    }
    /// <summary>
    /// Builds privacy protocol OIDs the same way, with last arc 2 for DES, 4 for AES and 1 for
    /// none.
    /// </summary>
    public static UInt32[] PrivMethodToOID(PrivacyMethod priv)
    {
        UInt32[] r = { 1, 3, 6, 1, 6, 3, 10, 1, 2, 0 };

        switch (priv)
        {
            case PrivacyMethod.PRIV_DES: r[9] = 2; break;
            case PrivacyMethod.PRIV_AES: r[9] = 4; break;
            default: r[9] = 1; break;
        }
        return r;
    }
    /// <summary>
    /// Reads only index 9, so short OIDs and unknown last arcs give AUTH_NONE whatever the other
    /// arcs are.
    /// </summary>
    public static AuthenticationMethod OIDToAuthMethod(UInt32[] oid)
    {
        if (oid.Length < 10)
            return AuthenticationMethod.AUTH_NONE;
        else switch (oid[9])
        {
            case 2: return AuthenticationMethod.AUTH_MD5;
            case 3: return AuthenticationMethod.AUTH_SHA;
            default: return AuthenticationMethod.AUTH_NONE;
        }
    }
    /// <summary>
    /// Inverse of PrivMethodToOID, with the same fallbacks to PRIV_NONE.
    /// </summary>
    public static PrivacyMethod OIDToPrivMethod(UInt32[] oid)
    {
        if (oid.Length < 10)
            return PrivacyMethod.PRIV_NONE;
        else switch (oid[9])
        {
            case 2: return PrivacyMethod.PRIV_DES;
            case 4: return PrivacyMethod.PRIV_AES;
            default: return PrivacyMethod.PRIV_NONE;
        }
    }
}}
