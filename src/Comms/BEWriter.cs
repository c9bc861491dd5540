/*
 * Writes big-endian integers, fixed-width padded strings and raw byte runs to a stream one byte at
 * a time, most significant byte first. Each write advances the stream by exactly its width (or by
 * max for strings and byte runs), so a caller lays out a fixed record by calling the writers in
 * field order. seek and skip move the position only on a seekable stream and otherwise do nothing.
 */
using System;
using System.IO;
using System.Text;

/*
    This file introduces the BEWriter class. Used to write big-endian, or
    "Motorola" formatted (raw) files.
    Complement to BEReader class.
    Raw data files (created at manufacturing) are all BE.
*/

namespace Comms
{
    public class BEWriter
    {
        private Stream output;

        public BEWriter(Stream _output)
        {
            this.output = _output;
        }

        // write 4 byte unsigned int (big endian)
        public void write_uint32(uint dta)
        {
            // Shifting and then masking keeps one byte per write, so 0x12345678 is written as 12
            // 34 56 78.
            output.WriteByte((byte)(dta >> 24 & 0xff));
            output.WriteByte((byte)(dta >> 16 & 0xff));
            output.WriteByte((byte)(dta >> 8 & 0xff));
            output.WriteByte((byte)(dta & 0xff));
        }

        public void write_int32(int dta)
        {
            // For a negative value the shift fills with sign bits, but the mask keeps only the low
            // 8 bits, so -2 is written as FF FF FF FE.
            output.WriteByte((byte)(dta >> 24 & 0xff));
            output.WriteByte((byte)(dta >> 16 & 0xff));
            output.WriteByte((byte)(dta >> 8 & 0xff));
            output.WriteByte((byte)(dta & 0xff));
        }

        public void write_int64(Int64 dta)
        {
            output.WriteByte((byte)(dta >> 56 & 0xff));
            output.WriteByte((byte)(dta >> 48 & 0xff));
            output.WriteByte((byte)(dta >> 40 & 0xff));
            output.WriteByte((byte)(dta >> 32 & 0xff));
            output.WriteByte((byte)(dta >> 24 & 0xff));
            output.WriteByte((byte)(dta >> 16 & 0xff));
            output.WriteByte((byte)(dta >> 8 & 0xff));
            output.WriteByte((byte)(dta & 0xff));
        }

        public void write_uint64(UInt64 dta)
        {
            output.WriteByte((byte)(dta >> 56 & 0xff));
            output.WriteByte((byte)(dta >> 48 & 0xff));
            output.WriteByte((byte)(dta >> 40 & 0xff));
            output.WriteByte((byte)(dta >> 32 & 0xff));
            output.WriteByte((byte)(dta >> 24 & 0xff));
            output.WriteByte((byte)(dta >> 16 & 0xff));
            output.WriteByte((byte)(dta >> 8 & 0xff));
            output.WriteByte((byte)(dta & 0xff));
        }

        // write 2 bytes unsigned int (big endian)
        public void write_uint16(ushort dta)
        {
            output.WriteByte((byte)(dta >> 8 & 0xff));
            output.WriteByte((byte)(dta & 0xff));
        }

        public void write_int16(short dta)
        {
            output.WriteByte((byte)(dta >> 8 & 0xff));
            output.WriteByte((byte)(dta & 0xff));
        }

        /// <summary>
        /// Only the low 24 bits are written and any higher bits are dropped, so 0x01ABCDEF is
        /// written as AB CD EF.
        /// </summary>
        public void write_uint24(uint dta)
        {
            output.WriteByte((byte)(dta >> 16 & 0xff));
            output.WriteByte((byte)(dta >> 8 & 0xff));
            output.WriteByte((byte)(dta & 0xff));
        }

        public void write_byte(byte dta)
        {
            output.WriteByte(dta);
        }

        public void write_sbyte(sbyte dta)
        {
            output.WriteByte((byte)dta);
        }

        /// <summary>
        /// Exactly max bytes are written: the UTF-8 bytes are cut at max and shorter text is padded
        /// with zeros, so "AB" with max 4 gives 41 42 00 00. Text that fills max gets no trailing
        /// zero.
        /// </summary>
        public void write_zstring(string dta, int max)
        {
            byte[] arr = System.Text.Encoding.UTF8.GetBytes(dta);
            for (int i = 0; i < max; i++)
            {
                if (i < arr.Length)
                {
                    output.WriteByte(arr[i]);
                }
                else
                {
                    output.WriteByte(0x00);
                }
            }
        }

        /// <summary>
        /// Same fixed width, but padded with spaces, which BEReader.read_sstring treats as the end
        /// of the text because it stops at any byte of 0x20 or below.
        /// </summary>
        public void write_sstring(string dta, int max)
        {
            byte[] arr = System.Text.Encoding.UTF8.GetBytes(dta);
            for (int i = 0; i < max; i++)
            {
                if (i < arr.Length)
                {
                    output.WriteByte(arr[i]);
                }
                else
                {
                    output.WriteByte(0x20);
                }
            }
        }

        /// <summary>
        /// Always writes max bytes: bytes of raw past max are not written, and missing ones become
        /// zeros.
        /// </summary>
        public void write_bytes(byte[] raw, int max)
        {
            for (int i = 0; i < max; i++)
            {
                if (i < raw.Length)
                {
                    output.WriteByte(raw[i]);
                }
                else
                {
                    output.WriteByte(0x00);
                }
            }
        }

        public void seek(int pos)
        {
            if (output.CanSeek)
            {
                output.Seek(pos, System.IO.SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Unlike BEReader.skip, a non-seekable stream gets nothing written here and its position
        /// does not move; use fill to pad such a stream.
        /// </summary>
        public void skip(int amount)
        {
            if (output.CanSeek)
            {
                output.Seek(amount, System.IO.SeekOrigin.Current);
            }
        }

        public long Position
        {
            // Comes straight from the stream, so on a stream that cannot seek, Stream.Position
            // throws NotSupportedException.
            get
            {
                return output.Position;
            }
        }

        // fill up said amount of bytes with the given value.
        public void fill(int amount, byte value)
        {
            for (int i = 0; i < amount; i++)
            {
                output.WriteByte(value);
            }
        }
    }
}
