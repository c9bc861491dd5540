using System;
using System.Collections.Generic;
using Comms;

namespace Snmp
{
    /// <summary>
    /// A bit-mask object whose bits have names (the B(...) hints of the info file: "name#bit" for one bit,
    /// "name:mask" for a field of several bits). Each named part is kept in the set as its own object
    /// "key.name" (a SnmpBitConstraints bool or a SnmpMaskConstraints number) in step with the mask.
    /// </summary>
    class SnmpBitMaskConstraints : SnmpConstraints
    {
        /// <summary>
        /// Item1 '#' marks a single bit, and Item2 is then its bit number. Any other char marks a
        /// field, and Item2 is then its mask.
        /// </summary>
        public Dictionary<string, Tuple<char, UInt32>> values;

        public SnmpBitMaskConstraints(Dictionary<string, Tuple<char, UInt32>> values)
        {
            this.values = values;
        }

        /// <summary>
        /// Boolean elements need their own case because Int64 reads text such as "True" as 0. The
        /// cast to uint keeps the low 32 bits.
        /// </summary>
        internal static uint Number(SnmpElement e)
        {
            return e.BaseType == SnmpElement.Base.Boolean ? (e.Bool ? 1u : 0u) : (uint)e.Int64;
        }

        internal static void SetNumber(SnmpElement e, uint v)
        {
            switch (e.BaseType)
            {
                // The element keeps its current type. The (int) cast turns values above
                // Int32.MaxValue negative. Any type without a case, Boolean included, becomes
                // Unsigned.
                case SnmpElement.Base.Integer: e.Int32 = (int)v; break;
                case SnmpElement.Base.Integer64: e.Int64 = v; break;
                case SnmpElement.Base.Unsigned64: e.UInt64 = v; break;
                default: e.UInt32 = v; break;
            }
        }

        internal static int Shift(uint mask)
        {
            // This finds the position of the lowest set bit, so 0x30 gives 4. A mask of 0 gives
            // 31.
            int shift = 0;
            while (shift < 31 && (mask & (1u << shift)) == 0)
            {
                shift++;
            }
            return shift;
        }

        /// <summary>The mask object `key` changed: update (or add) its named parts.</summary>
        public void update_sub_values(SnmpSet set, string key, SnmpElement element)
        {
            uint mask = Number(element);
            foreach (var kv in values)
            {
                string subKey = key + "." + kv.Key;
                SnmpElement sub = set.Get(subKey);
                bool isBit = kv.Value.Item1 == '#';
                // With mask 0x2C, bit 3 gives 1, and field 0x30 gives (0x2C & 0x30) >> 4 = 2.
                uint part = isBit ? (mask >> (int)kv.Value.Item2) & 1 : (mask & kv.Value.Item2) >> Shift(kv.Value.Item2);
                // Parts are created on the first call. After that, only parts whose number differs
                // from the mask are written.
                if (sub == null)
                {
                    sub = isBit ? new SnmpElement(set, part != 0) : new SnmpElement(set, part);
                    // The part keeps the parent's key, so writing it can update the parent.
                    sub.Constraints = isBit ? (SnmpConstraints)new SnmpBitConstraints(key, kv.Value.Item2) : new SnmpMaskConstraints(key, kv.Value.Item2);
                    sub.Access = element.Access;
                    // A bit passes its bit number and a field passes its lowest bit position.
                    sub.Tag = FakeObjects.Bit(element.Tag, isBit ? kv.Value.Item2 : (uint)Shift(kv.Value.Item2));
                    set.Add(subKey, sub);
                }
                else if (Number(sub) != part)
                {
                    if (isBit)
                    {
                        sub.Bool = part != 0;
                    }
                    else
                    {
                        SetNumber(sub, part);
                    }
                }
            }
        }
    }

    /// <summary>One named bit of a bit-mask object: writing it sets or clears that bit of the parent.</summary>
    class SnmpBitConstraints : SnmpConstraints
    {
        public string parent;
        public uint bit;

        public SnmpBitConstraints(string parent, uint bit)
        {
            this.parent = parent;
            this.bit = bit;
        }

        public void update_parent(SnmpSet set, SnmpElement element)
        {
            SnmpElement p = set.Get(parent);
            // Without the parent, the write changes only this part.
            if (p == null)
            {
                return;
            }
            uint v = SnmpBitMaskConstraints.Number(p);
            // Example: with v 0x05 and bit 1, true gives 0x07 and false gives 0x05. C# masks the
            // shift count, so bit must be below 32.
            uint nv = SnmpBitMaskConstraints.Number(element) != 0 ? v | (1u << (int)bit) : v & ~(1u << (int)bit);
            // An unchanged mask is left alone, and its type is kept.
            if (nv != v)
            {
                SnmpBitMaskConstraints.SetNumber(p, nv);
            }
        }
    }

    /// <summary>A named field of several bits of a bit-mask object: writing it replaces those bits of the parent.</summary>
    class SnmpMaskConstraints : SnmpConstraints
    {
        public string parent;
        public uint mask;

        public SnmpMaskConstraints(string parent, uint mask)
        {
            this.parent = parent;
            this.mask = mask;
        }

        public void update_parent(SnmpSet set, SnmpElement element)
        {
            SnmpElement p = set.Get(parent);
            if (p == null)
            {
                return;
            }
            uint v = SnmpBitMaskConstraints.Number(p);
            // Example: v 0x2C, mask 0x30 and value 1 give 0x0C | 0x10 = 0x1C. Bits too wide for
            // the field are dropped, so value 5 also gives 0x1C.
            uint nv = (v & ~mask) | ((SnmpBitMaskConstraints.Number(element) << SnmpBitMaskConstraints.Shift(mask)) & mask);
            if (nv != v)
            {
                SnmpBitMaskConstraints.SetNumber(p, nv);
            }
        }
    }
}
