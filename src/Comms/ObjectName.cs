/*
 * Splits dotted object names into an optional sub-device segment, the object name and a trailing
 * numeric array index, and rebuilds them in full or without the index. Comparison, equality and
 * hashing use prefix, sub-device, name and index together, and the implicit string conversion lets
 * plain strings act as dictionary keys.
 */
using System;
using System.Linq;
using System.Text;

using Snmp;

namespace Comms
{
/// <summary>
/// Object naming convention consistency in UUT is a problem. To weed out variations, 
/// this class can be used
/// </summary>
internal class ObjectName : IComparable<ObjectName>, IEquatable<ObjectName>
{
    /// <summary>
    /// Never set by parse; only the Prefix property fills it, and ToString puts it first.
    /// </summary>
    private string prefix;
    /// <summary>
    /// Holds 0 for no sub-device, N for a "device_N." segment and -1 for "default.".
    /// </summary>
    private int subDeviceIndex;
    private string objectName;
    private int arrayIndex;

    public ObjectName()
    {
        subDeviceIndex = 0;
        objectName = null;
        prefix = null;
        arrayIndex = 0;
    }
    public ObjectName(string full)
    {
        parse(full);
    }
    /// <summary>
    /// Keeps the prefix, sub-device and array index; a null newName keeps the old name as well.
    /// </summary>
    public ObjectName(ObjectName cpy, string newName)
    {
        subDeviceIndex = cpy.subDeviceIndex;
        objectName = (newName == null ? cpy.objectName : newName);
        prefix = cpy.prefix;
        arrayIndex = cpy.arrayIndex;
    }
    public ObjectName(string name, int deviceIndex)
    {
        parse(name);
        subDeviceIndex = deviceIndex;
    }
    public static implicit operator ObjectName(string s)
    {
        return new ObjectName(s);
    }

    public string Prefix
    {
        set { prefix = value; }
        get { return prefix; }
    }
    public static string subDeviceID(int id)
    {
        return EthernetPorts.Name(id);
    }
    public string SubDeviceID
    {
        get { return subDeviceID(SubDeviceIndex); }
    }
    public int SubDeviceIndex
    {
        set { subDeviceIndex = value; }
        get { return subDeviceIndex; }
    }
    public int ArrayIndex
    {
        set { arrayIndex = value; }
        get { return arrayIndex; }
    }
    public string Full
    {
        set { parse(value); }
        get { return ToString(); }
    }
    public string NameOnly
    {
        set { objectName = value; }
        get { return objectName; }
    }
    public string WithoutIndex
    {
        get { 
            StringBuilder sb = new StringBuilder();
            
            if (prefix != null)
                sb.AppendFormat("{0}.", prefix);
            if (subDeviceIndex > 0)
                sb.AppendFormat("device_{0}.", subDeviceIndex);
            else if (subDeviceIndex < 0)
                sb.AppendFormat("default.",subDeviceIndex);
            sb.Append(objectName);
            return sb.ToString();
        }
    }
    public string WithIndex
    {
        // Re-parses the name and index but keeps the current sub-device.
        set
        {
            int old = subDeviceIndex;
            parse(value);
            subDeviceIndex = old;
        }
        get { 
            StringBuilder sb = new StringBuilder();
            sb.Append(objectName);
            if (arrayIndex > 0)
                sb.AppendFormat(".{0}", arrayIndex);
            return sb.ToString();
        }
    }
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();

        if (prefix != null)
            sb.AppendFormat("{0}.", prefix);
        if (subDeviceIndex > 0)
            sb.AppendFormat("device_{0}.", subDeviceIndex);
        else if (subDeviceIndex < 0)
            sb.AppendFormat("default.", subDeviceIndex);
        sb.Append(objectName);
        if (arrayIndex > 0)
            sb.AppendFormat(".{0}", arrayIndex);
        return sb.ToString();
    }
    /// <summary>
    /// Create another instance of the objectname, modified by an alternate name
    /// </summary>
    /// <param name="alt">The new name portion</param>
    public ObjectName AltName(string alt)
    {
        return new ObjectName(this, alt);
    }
    public void parse(string full)
    {
        // For example, "device_2.clock.options.3" gives sub-device 2, name clock.options and index
        // 3, and "default.x" gives -1. A zero index, as in "a.0", stays part of the name.
        int start = 0, end = full.Length;
        
        subDeviceIndex = 0;
        arrayIndex = 0;
        prefix = null;
        string[] parts = full.Split('.');

        if (parts.Length > 1 && parts.First() == "default")
        {
            subDeviceIndex = -1;
            start = parts.First().Length + 1;
        }
        else if ( parts.Length > 1 && parts.First().StartsWith("device_") &&
            Int32.TryParse(parts.First().Substring(7), out subDeviceIndex))
        {
            // A failed TryParse has already written 0 here, so "device_x.a" stays whole as the
            // name.
            if (subDeviceIndex != 0)
                start = parts.First().Length + 1;
        }
        // The length check keeps a single-segment name such as "5" from being read as an index.
        if (end - start > parts.Last().Length && Int32.TryParse(parts.Last(), out arrayIndex))
        {
            if (arrayIndex != 0)
                end -= parts.Last().Length + 1;
        }
        objectName = full.Substring(start, end - start);
    }
    public int CompareTo(ObjectName b)
    {
        int r;
        
        // Names with a prefix sort before names without one.
        if ((r = (prefix != null? 0 : 1) - (b.prefix != null? 0 : 1)) != 0)
            return r;
        if (prefix != null)
             if ((r = prefix.CompareTo(b.prefix)) != 0)
                return r;
        if (subDeviceIndex != b.subDeviceIndex)
            return subDeviceIndex - b.subDeviceIndex;
        if ((r = objectName.CompareTo(b.objectName)) != 0)
            return r;
        return arrayIndex - b.arrayIndex;
    }
    public override bool Equals(object obj)
    {
        if (obj is string)
            return CompareTo(new ObjectName(obj as string)) == 0;
        if (obj is ObjectName)
            return CompareTo(obj as ObjectName) == 0;
        return base.Equals(obj);
    }
    public bool Equals(ObjectName b)
    {
        return b != null && CompareTo(b) == 0;
    }
    /// <summary>
    /// Built from the same four fields that CompareTo uses, so equal names hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return String.Format("{0}.{1}.{2}.{3}",prefix==null?"":prefix, subDeviceIndex,objectName,arrayIndex).GetHashCode();
    }
    /// <summary>
    /// Matches the first dotted segment of the name, ignoring case, so clock.options matches
    /// "CLOCK".
    /// </summary>
    public bool HasPrefix(params string[] testme)
    {
        return testme.Contains(objectName.Split('.').First(),StringComparer.CurrentCultureIgnoreCase);
    }
}
}
