using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Resources;
using Comms;

namespace Comms
{
    /// <summary>
    /// Reads big-endian values from a stream one byte at a time. Past the end of the stream
    /// ReadByte gives -1, and every (byte) cast here turns that into 0xFF.
    /// </summary>
    internal class BEReader
    {
        private System.IO.Stream input;

        public BEReader(System.IO.Stream _input)
        {
            this.input = _input;
        }

        public uint read_uint32() // Big-endian.
        {
            uint uVal = 0;

            // Shifting before each OR puts the first byte read at the top, so 12 34 56 78 gives
            // 0x12345678.
            for (int i = 0; i < 4; i++)
            {
                uVal <<= 8;
                uVal |= (byte)input.ReadByte();
            }

            return uVal;
        }

        public ushort read_uint16() // Big-endian.
        {
            ushort uVal = 0;

            for (int i = 0; i < 2; i++)
            {
                uVal <<= 8;
                uVal |= (byte)input.ReadByte();
            }

            return uVal;
        }

        public byte read_byte()
        {
            return (byte) input.ReadByte();
        }

        // max: reads a string of maximal 'max' characters.
        public string read_string(int max)
        {
            // Always consumes max bytes, so a fixed-width field leaves the stream at the next
            // field. The text stops at the first byte below 0x20 or above 0x7F, so with max 5 the
            // bytes "AB\0CD" give "AB".
            bool in_string = true;
            byte c;
            StringBuilder sb = new StringBuilder(max);

            for (int i = 0; i < max; i++) // read a specific number of chars.
            {
                c = ((byte)input.ReadByte());
                if (c < 0x20 || c >= 128) // unprintable or invalid chars.
                {
                    in_string = false;
                }
                if (in_string) sb.Append((char)c);
            }
            return sb.ToString();
        }

        // max: reads a string of maximal 'max' characters.
        public string read_sstring(int max)
        {
            // Works like read_string, except that a space (0x20) also ends the text, so "AB CD"
            // gives "AB".
            bool in_string = true;
            byte c;
            StringBuilder sb = new StringBuilder(max);

            for (int i = 0; i < max; i++) // read a specific number of chars.
            {
                c = ((byte)input.ReadByte());
                if (c <= 0x20 || c >= 128) // unprintable or invalid chars.
                {
                    in_string = false;
                }
                if (in_string) sb.Append((char)c);
            }
            return sb.ToString();
        }

        public byte[] read_zbytes(int max)
        {
            // Consumes max bytes. The result holds the bytes before the first zero, or all max
            // bytes if there is no zero.
            List<byte> buffer = new List<byte>();

            bool in_string = true;
            byte c;

            for (int i = 0; i < max; i++)// max length check.
            {
                c = ((byte)input.ReadByte()); // read a char.
                if (c == 0x00) // break on \0.
                {
                    in_string = false;
                }
                if (in_string) buffer.Add(c); // append only until \0
            }

            return buffer.ToArray();
        }

        public float read_float32()
        {
            byte[] buffer = new byte[4];
            // Filling from the end reverses the bytes, and BitConverter reads them in host order,
            // so this yields the big-endian value on a little-endian host.
            for (int i = 3; i >= 0; i--) // big-endian shit.
            {
                buffer[i] = (byte)input.ReadByte();
            }
            return BitConverter.ToSingle(buffer, 0);
        }

        public short read_int16()
        {
            ushort val = 0; // read as ushort first.

            for (int i = 0; i < 2; i++)
            {
                val <<= 8;
                val |= (byte)input.ReadByte();
            }

            // The bytes 0xFF 0xFE give 0xFFFE, which reads as -2.
            return (short)val; // convert to signed short.
        }

        public int read_int32()
        {
            uint val = 0; // read as uint first.

            for (int i = 0; i < 4; i++)
            {
                val <<= 8;
                val |= (byte)input.ReadByte();
            }

            return (int)val; // convert to signed int.
        }

        public uint read_uint24()
        {
            uint uVal = 0;

            // The result is at most 0xFFFFFF, so its top byte is always zero.
            for (int i = 0; i < 3; i++)
            {
                uVal <<= 8;
                uVal |= (byte)input.ReadByte();
            }

            return uVal;
        }

        public byte[] read_bytes(int max)
        {
            // The array is always max bytes long. If the stream ends early, the remaining bytes
            // stay zero.
            byte[] bytes = new byte[max];
            int done = 0, n;
            while (done < max && (n = input.Read(bytes, done, max - done)) > 0) done += n; // A stream may give fewer at a time
            return bytes;
        }

        // Skips over certain amount of bytes.
        public void skip(int amount)
        {
            if (input.CanSeek)
            {
                input.Seek(amount, System.IO.SeekOrigin.Current);
            }
            else
            {
                // A stream that cannot seek is read instead, and the bytes are discarded.
                read_bytes(amount);
            }
        }

        // Seeks to a certain position (absolute).
        public void seek(int amount)
        {
            // On a stream that cannot seek, this does nothing.
            if (input.CanSeek)
            {
                input.Seek(amount, System.IO.SeekOrigin.Begin);
            }
        }

    }
}
