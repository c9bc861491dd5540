using System;
using System.IO;

namespace Asn1Ber
{
    class BerEncoder
    {
        uint pos;
        uint dataLen;
        uint dataPos;
        uint lastLen;
        uint lastPos;


        public BerEncoder()
        {
            reset();
        }

        public uint OffsetLast
        {
            get { return lastPos; }
        }

        public uint LengthLast
        {
            get { return lastLen; }
        }

        public uint OffsetDataLast
        {
            get { return dataPos; }
        }

        public uint LengthDataLast
        {
            get { return dataLen; }
        }

        public uint LengthTotal
        {
            get { return pos; }
        }

        public void reset()
        {
            pos = 0;
            dataLen = 0;
            dataPos = 0;
            lastLen = 0;
            lastPos = 0;
        }


        public uint Encode(Stream writer, BerElement elt)
        {
            uint bytesWritten = 1; // We always write the first byte of the tag here
            uint length = 0;

            // Returns 0 without touching any offsets, so earlier Last values stay.
            if (!writer.CanWrite) { return 0; }
            lastPos = pos;

            // Write the element tag
            writer.WriteByte((byte)(elt.Tag & 0xFF));
            // Low five bits all set selects the high-tag-number form, with the tag number taken
            // from the bits above the low byte.
            if ((elt.Tag & 0x1F) == 0x1F)
            {
                UInt32 t = (elt.Tag >> 8);
                if (t > 0x1FFFFF) { length = 4; }
                else if (t > 0x3FFF) { length = 3; }
                else if (t > 0x7F) { length = 2; }
                else { length = 1; }
                for (; length-- > 0; )
                {
                    bytesWritten++;
                    // Base-128 digits, most significant first, with 0x80 set on all but the last;
                    // e.g. t = 0x100 gives 0x82 0x00.
                    writer.WriteByte((byte)(((t >> (byte)(7 * length)) & 0x7F) | ((length == 0) ? 0x00 : 0x80)));
                }
            }

            // Write the length 
            // BER length encoding is a little bit complicated
            // Long form is used only when the length >= 128
            // In this form the first byte is 0x80 | number of length octets that follow
            // so a 256 byte length for an element would be encoded:
            // 0110xxxx | 10000010 | 00000001 | 00000000
            // for a 4 byte tag where xxxx is the first 4 bits of the tag
            length = elt.Length;
            // Short form covers 0 to 127; e.g. a length of 200 is written as 0x81 0xC8.
            if (length <= 0x7F)
            {
                bytesWritten++;
                writer.WriteByte((byte)length);
            }
            else if (length <= 0xFF)
            {
                bytesWritten += 2;
                writer.WriteByte((byte)0x81);
                writer.WriteByte((byte)length);
            }
            else if (length <= 0xFFFF)
            {
                bytesWritten += 3;
                writer.WriteByte((byte)0x82);
                writer.WriteByte((byte)((length >> 8) & 0xFF));
                writer.WriteByte((byte)(length & 0xFF));
            }
            else if (length <= 0xFFFFFF)
            {
                bytesWritten += 4;
                writer.WriteByte((byte)0x83);
                writer.WriteByte((byte)((length >> 16) & 0xFF));
                writer.WriteByte((byte)((length >> 8) & 0xFF));
                writer.WriteByte((byte)(length & 0xFF));
            }
            else if (length <= 0xFFFFFFFF)
            {
                bytesWritten += 5;
                writer.WriteByte((byte)0x84);
                writer.WriteByte((byte)((length >> 24) & 0xFF));
                writer.WriteByte((byte)((length >> 16) & 0xFF));
                writer.WriteByte((byte)((length >> 8) & 0xFF));
                writer.WriteByte((byte)(length & 0xFF));
            }
            // Payload offset is relative to the first call since reset, not to the stream.
            dataPos = pos + bytesWritten;
            dataLen = length;

            // Write the rest of the data
            elt.PayloadPos = dataPos;
            // Constructed elements emit only their header here; children are encoded by later
            // calls, so pos and the return value exclude their bytes.
            if ((!elt.HasChildren) && elt.Length > 0)
            {
                bytesWritten += elt.Length;
                writer.Write(elt.RawData, 0, (int)elt.Length);
            }

            // pos keeps accumulating across calls until reset.
            lastLen = bytesWritten; pos += bytesWritten;

            return bytesWritten;
        }
    }

}
