/*
 * Holds one node of a BER tree: a tag, plus either raw content bytes or a list of child nodes,
 * plus the offset of its content in a decoded or encoded stream. The Set overloads encode a value
 * into the content bytes as minimal two's-complement integers, base-128 object ids and OIDs, or
 * one byte per character. The Get overloads read primitive content back and return false when the
 * needed bytes are absent. Length and TotalLength size a node from its children recursively, which
 * BerDecoder uses to close containers and BerEncoder uses for length fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Snmp;

namespace Asn1Ber
{
    // A class to represent an element of an ASN1/BER tree structure
    // This class is intended to support both encode and decode, providing an API in the form:
    // Element.AddChild(...), Element.AddPair(...)
    // And the decoding side should provide getters for Tag, Length, Value, etc
    class BerElement : IEnumerable
    {
        public BerElement()
        {
            tag = 0;
        }

        /// <summary>
        /// Resets the node to an empty primitive with the new tag; PayloadPos keeps its old value.
        /// </summary>
        public void Clear(uint newTag)
        {
            tag = newTag;
            children = null;
            rawData = null;
        }

        public BerElement(uint newTag)
        {
            tag = newTag;
        }

        /// <summary>
        /// Yields this node first, then each child's own walk, so the whole subtree comes out depth
        /// first in pre-order.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            yield return this;
            if (children != null)
            {
                foreach (BerElement c in children)
                {
                    foreach (Object o in c)
                    {
                        yield return o;
                    }
                }
            }
        }

        public string ToString(uint typeHint)
        {
            string outStr = "";

            return outStr;
        }

        /// <summary>
        /// Fails on a node with children or the constructed bit, and on missing or empty content.
        /// Otherwise any non-zero first byte is true and later bytes are ignored.
        /// </summary>
        public bool Get(out bool res)
        {
            res = false;

            if (children != null) { if (children.Count != 0) { return false; } }
            if ((tag & 0x20) != 0) { return false; }
            if (rawData == null) { return false; }
            if (rawData.Length == 0) { return false; }

            res = (rawData[0] != 0);
            return true;
        }

        /// <summary>
        /// The 64-bit result from GetNumber is cut to its low 32 bits, so content FF FE gives -2.
        /// </summary>
        public bool Get(out int res)
        {
            ulong resulting;
            if (GetNumber(out resulting)) { res = ((int)resulting); return true; }

            res = 0;
            return false;
        }

        /// <summary>
        /// Truncates the same way as the int overload, so content FF FE gives 0xFFFFFFFE.
        /// </summary>
        public bool Get(out uint res)
        {
            ulong resulting;
            if (GetNumber(out resulting)) { res = ((uint)resulting); return true; }

            res = 0;
            return false;
        }

        public bool Get(out long res)
        {
            ulong resulting;
            if (GetNumber(out resulting)) { res = ((long)resulting); return true; }

            res = 0;
            return false;
        }

        public bool Get(out ulong res)
        {
            return GetNumber(out res);
        }

        public bool Get(out string res)
        {
            res = "";
            if (children != null) { if (children.Count != 0) { return false; } } // No string with sub strings allowed
            if ((tag & 0x20) != 0) { return false; } // Don't support multi-segment string decoding yet (actually may never)
            // Missing content still succeeds with an empty string, unlike the numeric getters.
            if (rawData == null) { return true; }

            // Each byte becomes the char with the same numeric code, so bytes above 0x7F map to
            // U+0080 through U+00FF and no UTF-8 decoding happens.
            char[] characters = new char[rawData.Length];
            Array.Copy(rawData, characters, rawData.Length);
            res = new string(characters);

            return true;
        }

        /// <summary>
        /// Reads the content as a big-endian two's-complement integer, using only the last eight
        /// bytes when the content is longer.
        /// </summary>
        private bool GetNumber(out ulong res)
        {
            res = 0;

            if (children != null) { if (children.Count != 0) { return false; } }
            if ((tag & 0x20) != 0) { return false; }
            if (rawData == null) { return false; }
            if (rawData.Length == 0) { return false; }

            UInt32 dPt = 0;
            UInt32 dLen = (UInt32)rawData.Length;

            res = 0;
            // A set top bit in the first byte starts the accumulator at all ones so the shifts
            // sign-extend. FF 7F gives 0xFFFFFFFFFFFFFF7F, which is -129 as a long, while 00 80
            // gives 128.
            if ((rawData[dPt] & 0x80) != 0) res -= 1;
            if (dLen > 8) { dPt += dLen - 8; }
            for (; dPt < dLen; ) res = (res << 8) | rawData[dPt++];

            return true;
        }

        /// <summary>
        /// Reads up to two base-128 numbers, 7 bits per byte with the high bit set on all but the
        /// last. The first becomes the object id and the second the array index, cut to 16 bits;
        /// any later numbers are consumed and dropped. Content 81 05 03 gives object id 133 and
        /// index 3, and empty content succeeds with object id 0.
        /// </summary>
        public bool Get(out UInt32 objectId, out UInt16 arrayIndex)
        {
            objectId = 0;
            arrayIndex = 0xFFFF;

            if (children != null) { if (children.Count != 0) { return false; } }
            if ((tag & 0x20) != 0) { return false; }
            if (rawData == null) { return false; }

            int pairId = 0; // 0 = objectId, 1 = arrayIndex
            uint accumulator = 0;

            for (int i = 0; i < rawData.Length; i++)
            {
                accumulator = (accumulator << 7) | (rawData[i] & (uint)0x7F);
                if ((rawData[i] & 0x80) == 0)
                {
                    switch (pairId)
                    {
                        case 0: objectId = accumulator; break;
                        case 1: arrayIndex = (UInt16)accumulator; break;
                    }
                    pairId++;
                    accumulator = 0;
                }
            }

            // 0xFFFF marks that no index was present, the same value the pair Set treats as
            // omitted.
            if (pairId < 2) { arrayIndex = 0xFFFF; }

            return true;
        }

        /// <summary>
        /// Appends to the caller's list without clearing it; missing or empty content appends a
        /// single 0.
        /// </summary>
        public bool Get(List<UInt32> res)
        {
            if (children != null) { if (children.Count != 0) { return false; } }
            if ((tag & 0x20) != 0) { return false; }
            if (rawData == null || rawData.Length == 0) { res.Add(0); return true; }

            uint accumulator = 0;

            for (int i = 0; i < rawData.Length; i++)
            {
                // The first byte packs two components as first*40 + second, so 0x2B splits into 1
                // and 3, and content 2B 06 01 yields 1, 3, 6, 1.
                if (i == 0)
                {
                    accumulator = (uint)(rawData[i] / 40);
                    res.Add(accumulator);
                    accumulator = (uint)(rawData[i] - (accumulator * 40));
                    res.Add(accumulator);
                    accumulator = 0;
                }
                else
                {
                    accumulator = (accumulator << 7) | (rawData[i] & (uint)0x7F);
                    if ((rawData[i] & 0x80) == 0)
                    {
                        res.Add(accumulator);
                        accumulator = 0;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Does nothing when elt.IsSet() is false. A non-zero newTag replaces the default universal
        /// tag in every case, and a base type with no case leaves the node unchanged.
        /// </summary>
        public void Set(SnmpElement elt, uint newTag = 0)
        {
            if (elt.IsSet())
            {
                SnmpElement.Base baseType = elt.BaseType;

                switch (baseType)
                {
                    case SnmpElement.Base.Null:
                        tag = (newTag != 0) ? newTag : BerTag.UniversalNull;
                        children = null;
                        rawData = null;
                        break;

                    case SnmpElement.Base.Boolean:
                        bool bVal = (bool)elt.Value;
                        // A boolean is stored as integer content, 1 for true and 2 for false,
                        // under the integer tag unless newTag is given.
                        Set(bVal ? 1 : 2, (newTag != 0) ? newTag : BerTag.UniversalInteger);
                        break;

                    case SnmpElement.Base.Integer:
                        int iVal = (int)elt.Value;
                        Set(iVal, (newTag != 0) ? newTag : BerTag.UniversalInteger);
                        break;

                    case SnmpElement.Base.Unsigned:
                        uint uVal = (uint)elt.Value;
                        Set(uVal, (newTag != 0) ? newTag : BerTag.UniversalInteger);
                        break;

                    case SnmpElement.Base.Integer64:
                        Int64 lVal = (Int64)elt.Value;
                        Set(lVal, (newTag != 0) ? newTag : BerTag.UniversalInteger);
                        break;

                    case SnmpElement.Base.Unsigned64:
                        UInt64 ulVal = (UInt64)elt.Value;
                        Set(ulVal, (newTag != 0) ? newTag : BerTag.UniversalInteger);
                        break;

                    case SnmpElement.Base.Decimal:
                        decimal fVal = (decimal)elt.Value;
                        // The decimal is stored as invariant-culture text, so the separator is
                        // always a period whatever the machine's culture.
                        Set(fVal.ToString(System.Globalization.CultureInfo.InvariantCulture), (newTag != 0) ? newTag : BerTag.UniversalOctetString); // Un-optimal
                        break;

                    case SnmpElement.Base.String:
                        string sVal = ((String)elt.Value);
                        Set(sVal, (newTag != 0) ? newTag : BerTag.UniversalOctetString);
                        break;

                    case SnmpElement.Base.OID:
                        // The OID components are copied into a new list before encoding.
                        List<UInt32> oVal = new List<UInt32>(elt.OID);
                        Set(oVal, (newTag != 0) ? newTag : BerTag.UniversalOid);
                        break;

                    case SnmpElement.Base.Binary:
                    case SnmpElement.Base.IPAddress:
                        byte[] bytVal = elt.ByteArray;
                        Set(bytVal, 0, (uint)bytVal.Length, (newTag != 0) ? newTag : BerTag.UniversalOctetString);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes v in base 128, with the high bit set on every byte except the last, skips leading
        /// zero groups, and returns the byte count. Example: 300 shifts until its top group 2
        /// reaches bits 24 to 30, then emits 82 and 2C and returns 2; 0 gives the single byte 00.
        /// With dest null it only counts; otherwise it writes at most max bytes but still returns
        /// the full count.
        /// </summary>
        private static UInt32 Encode7Bit(UInt32 v, byte[] dest, UInt32 offset, UInt32 max)
        {
            UInt32 numberOfBytes = 0;
            int shift = 0;
            UInt32 shifter = v;
            shifter <<= 3; // Leave out 29 bits of unsigned integer, will only use a maximum of 5 bytes to encode a 35 bit number
            while ((shifter & 0x7F000000) == 0 && shift < 3) { shifter <<= 7; shift++; }

            for (; shift++ < 3; )
            {
                if (dest != null && (max > numberOfBytes)) dest[offset + numberOfBytes] = (byte)(((shifter >> 24) & 0x7F) | 0x80);
                numberOfBytes++;
                shifter <<= 7;
            }

            if (dest != null && (max > numberOfBytes)) dest[offset + numberOfBytes] = (byte)((shifter >> 24) & 0x7F);
            numberOfBytes++;

            return numberOfBytes;
        }

        /// <summary>
        /// A counting pass sizes the buffer exactly before a writing pass fills it, and an
        /// arrayIndex of 0xFFFF is left out. Object id 133 with index 3 gives 81 05 03, the inverse
        /// of the two-output Get. Children are not cleared here.
        /// </summary>
        public void Set(UInt32 objectId, UInt16 arrayIndex, UInt32 newTag = BerTag.SolrenorObid)
        {
            UInt32 byteCount = 0;

            tag = newTag;

            byteCount += Encode7Bit(objectId, null, 0, 0);
            if (arrayIndex != 0xFFFF) { byteCount += Encode7Bit(arrayIndex, null, 0, 0); }

            UInt32 length = byteCount;
            rawData = new byte[byteCount];
            byteCount = 0;
            byteCount += Encode7Bit(objectId, rawData, byteCount, length - byteCount);
            if (arrayIndex != 0xFFFF) { byteCount += Encode7Bit(arrayIndex, rawData, byteCount, length - byteCount); }
        }

        // Use type 'OBJECTID' for encoding and a normal tag for all other types!
        public void Set(List<UInt32> res, UInt32 newTag = BerTag.UniversalOid)
        {
            children = null;
            tag = newTag;
            uint index = 0;
            // Starts at 1 for the byte that packs the first two components; each component from
            // the third on adds its base-128 size.
            uint length = 1;

            foreach (UInt32 value in res)
            {
                if (index > 1)
                {
                    length += Encode7Bit(value, null, 0, 10);
                }
                index++;
            }

            index = 0;
            UInt32 maxLength = length;
            rawData = new byte[length];

            // An empty list still yields one zero byte.
            if (res.Count == 0) { rawData[0] = 0; return; }

            length = 0;
            index = 0;
            foreach (UInt32 value in res)
            {
                if (index == 0) // First is part of 2nd element
                {
                    rawData[length] = (byte)(value * 40);
                }
                else if (index == 1) // Second goes in lower 7 bits of first element
                {
                    rawData[length] += (byte)value;
                    length++;
                }
                else
                {
                    length += Encode7Bit(value, rawData, length, maxLength - length);
                }

                index++;
            }
        }

        /// <summary>
        /// Copies length bytes starting at offset. A zero length leaves the content null, so Length
        /// reports 0.
        /// </summary>
        public void Set(byte[] val, uint offset, uint length, uint newTag = BerTag.UniversalOctetString)
        {
            tag = newTag;
            children = null;

            if (length > 0)
            {
                rawData = new byte[length];
                Array.Copy(val, offset, rawData, 0, length);
            }
            else
            {
                rawData = null;
            }
        }

        /// <summary>
        /// Keeps the low 8 bits of each UTF-16 char, one byte per char; Get(out string) reverses
        /// this for chars up to U+00FF.
        /// </summary>
        public void Set(String val, uint newTag = BerTag.UniversalOctetString)
        {
            tag = newTag;
            children = null;
            rawData = new byte[val.Length];
            UInt32 byteCount = 0;
            foreach (Char c in val)
            {
                rawData[byteCount++] = (byte)c;
            }
        }

        /// <summary>
        /// Non-negative values go to the UInt64 overload. For negatives, leading 0xFF bytes are
        /// dropped, and one is put back if the remaining top byte would read as positive: -129 ends
        /// as FF 7F, and -1 as the single byte FF.
        /// </summary>
        public void Set(Int64 val, uint newTag = BerTag.UniversalInteger)
        {
            int numberOfBytes = 8;
            children = null;
            tag = newTag;

            if (val < 0)
            {
                while (numberOfBytes > 1 && ((val >> ((numberOfBytes - 1) * 8)) & 0xFF) == 0xFF) { numberOfBytes--; } // Find number of bytes used
                if (((val >> ((numberOfBytes - 1) * 8)) & 0x80) == 0) { numberOfBytes++; } // Need to add first byte as sign extension
            }
            else { Set((ulong)val, newTag); return; };

            rawData = new byte[numberOfBytes]; // Just encode signed integers as normal, so ignore decoding flags
            // Fills the buffer from the last byte backwards; the arithmetic right shift keeps sign
            // bits flowing into the upper bytes.
            while (numberOfBytes-- > 0) { rawData[numberOfBytes] = (byte)(val & 0xFF); val >>= 8; }
        }

        public void Set(UInt64 val, uint newTag = BerTag.UniversalInteger)
        {
            int numberOfBytes = 8;
            // The mask starts on the top byte and walks down while the byte under it is zero,
            // which leaves the minimal byte count.
            UInt64 MaskOut = (UInt64)0xFF << ((numberOfBytes - 1) * 8);

            tag = newTag;
            children = null;

            while ((numberOfBytes > 1) && ((val & MaskOut) == 0)) { MaskOut >>= 8; numberOfBytes--; } // Find number of bytes used

            if (((val >> ((numberOfBytes - 1) * 8)) & 0x80) == 0x80) { numberOfBytes++; } // Need to add first byte as sign extension
            // A top bit set needs a leading zero so it is not read back as negative: 128 becomes
            // 00 80 and values with bit 63 set take nine bytes. Zero keeps one byte, the for loop
            // never runs, and the while writes 00.
            rawData = new byte[numberOfBytes];
            for (; val != 0; val >>= 8) { rawData[--numberOfBytes] = (byte)(val & 0xFF); } // Pad with leading 0 if needed
            while (numberOfBytes > 0) rawData[--numberOfBytes] = 0;
        }

        // Add an Object ID to an element - only valid during the construction of decode objects
        public BerElement AddPair(uint objId, uint arrayIndex)
        {
            if (children == null) { children = new List<BerElement>(); }

            // Appends an object-id element, then a Null placeholder, and returns the placeholder
            // so the caller can Set the value in place. arrayIndex is cut to 16 bits, and 0xFFFF
            // means no index is encoded.
            BerElement pair = new BerElement();
            pair.Set(objId, (UInt16)arrayIndex, BerTag.SolrenorObid);
            children.Add(pair);
            pair = new BerElement(BerTag.UniversalNull);
            children.Add(pair);
            return pair;
        }

        // Add an integer identifier to an element - only valid during the construction of decode objects
        public BerElement AddPair(uint tag)
        {
            if (children == null) { children = new List<BerElement>(); }

            // Uses the same two-child layout as the object-id pair, but the first child holds the
            // identifier as an integer element.
            BerElement pair = new BerElement();
            pair.Set(tag);
            children.Add(pair);
            pair = new BerElement(BerTag.UniversalNull);
            children.Add(pair);
            return pair;
        }

        public BerElement AddChild()
        {
            if (children == null) { children = new List<BerElement>(); }

            // The new child starts with tag 0 and no content until the caller sets it.
            BerElement newElt = new BerElement();
            children.Add(newElt);
            return newElt;
        }

        public BerElement AddChild(BerElement elt)
        {
            if (children == null) { children = new List<BerElement>(); }

            // Stores the given instance itself, so later changes to it show up in this tree.
            children.Add(elt);
            return elt;
        }

        public BerElement AddChild(uint tag)
        {
            if (children == null) { children = new List<BerElement>(); }

            BerElement newElt = new BerElement(tag);
            children.Add(newElt);
            return newElt;
        }

        public List<BerElement> Children
        {
            // Returns the live list, and assigning a list makes it the node's children directly.
            get { return children; }
            set { children = value; }
        }

        public uint Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public uint TotalLength
        {
            get
            {
                uint len = Length;

                // Need to add the length of the encoding of the length field
                if (len <= 0x7F) { len += 1; }
                else if (len <= 0xFF) { len += 2; }
                else if (len <= 0xFFFF) { len += 3; }
                else if (len <= 0xFFFFFF) { len += 4; }
                else { len += 5; } // Since len is a Uint32, there can't be more than 4 bytes covering the length info in decoded TLVs

                // Need to add the length of the encoding of the tag field
                len++;
                // The high-tag-number form adds base-128 bytes for the number kept in tag >> 8,
                // the same sizes BerEncoder writes. Example: 300 content bytes under tag 0x30 cost
                // 300 + 3 (82 01 2C) + 1 = 304.
                if ((tag & 0x1F) == 0x1F)
                {
                    UInt32 t = (tag >> 8);
                    if (t > 0x1FFFFF) { len += 4; }
                    else if (t > 0x3FFF) { len += 3; }
                    else if (t > 0x7F) { len += 2; }
                    else { len += 1; }
                }

                return len;
            }
        }
        public uint Length
        {
            get
            {
                // A non-null list takes priority even when it is empty, giving 0 and ignoring
                // rawData. Each call walks the whole subtree again.
                if (children != null) // To calculate length from children, recurse
                {
                    uint length = 0;
                    foreach (BerElement elt in children) { length += elt.TotalLength; }
                    return length;
                }
                else
                {
                    if (rawData == null) return 0;
                    else return (uint)rawData.Length;
                }
            }
        }

        public byte[] RawData
        {
            get { return rawData; }
            set { rawData = value; }
        }

        public uint ChildCount
        {
            get { if (children != null) { return (UInt32)children.Count(); } else { return 0; } }
        }

        public bool HasChildren
        {
            // True once the list exists, even with no entries; BerEncoder then writes no raw
            // content for the node.
            get { return children != null; }
        }

        public UInt32 PayloadPos
        {
            // Offset of the first content byte, counted from the first byte that BerDecoder read
            // or that BerEncoder wrote.
            get { return decodePos; }
            set { decodePos = value; }
        }

        UInt32 decodePos;
        UInt32 tag;
        byte[] rawData;
        /// <summary>
        /// When non-null, the children define the content, and rawData is not used for sizing or
        /// encoding.
        /// </summary>
        List<BerElement> children;
    }
}
