/*
 * Parses a firmware archive from a stream into a list of typed, versioned sections and lets
 * callers look up an enabled section by its type. Open reads into a separate list and swaps it in
 * only after the end mark has matched, so a failed read leaves the previous sections in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Archive
{
    // A firmware archive (.tek). All numbers are little-endian:
    //   "TEK1", section count (uint32),
    //   per section: type (uint32), version length (byte), version (ASCII), data length (uint32), data,
    //   "TEK$" marking the end.
    public class TekArchive
    {
        public class Section
        {
            public int type;
            public string version;
            public bool enabled = true;
            public byte[] data;
        }

        static readonly byte[] Magic = Encoding.ASCII.GetBytes("TEK1");
        static readonly byte[] EndMark = Encoding.ASCII.GetBytes("TEK$");

        public List<Section> sections = new List<Section>();

        public Section Get(int type)
        {
            // Returns the first section with this type whose enabled flag is set; a disabled
            // section is skipped even if it is the only one with that type, and null comes back
            // when none matches.
            return sections.Find(x => x.type == type && x.enabled);
        }

        public bool Open(Stream stream)
        {
            try
            {
                var reader = new BinaryReader(stream);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
                // short file fails here through the length check in Matches.
                if (!Matches(reader.ReadBytes(4), Magic))
                    return false;
                uint count = reader.ReadUInt32();
                var read = new List<Section>();
                for (uint i = 0; i < count; ++i)
                {
                    var sec = new Section();
                    sec.type = (int)reader.ReadUInt32();
                    // The length byte is read first and passed as the count, so a version holds 0
                    // to 255 ASCII characters.
                    sec.version = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
                    int length = (int)reader.ReadUInt32();
                    // A stored length of 0x80000000 or more turns negative after the cast and is
                    // refused before ReadBytes is called.
                    if (length < 0)
                        return false;
                    sec.data = reader.ReadBytes(length);
                    // A truncated stream yields a shorter array rather than an exception, so the
                    // length has to be compared.
                    if (sec.data.Length != length)
                        return false;
                    read.Add(sec);
                }
                if (!Matches(reader.ReadBytes(4), EndMark))
                    return false;
                sections = read;
                return true;
            }
            catch (EndOfStreamException)
            {
                // Reads of the count, type, version length or data length throw
                // EndOfStreamException when the stream runs out; only that exception is turned
                // into false.
                return false;
            }
        }

        static bool Matches(byte[] read, byte[] expected)
        {
            if (read.Length != expected.Length)
                return false;
            for (int i = 0; i < read.Length; ++i)
                if (read[i] != expected[i])
                    return false;
            return true;
        }
    }
}
