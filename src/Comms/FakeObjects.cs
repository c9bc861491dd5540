namespace Comms
{
    /// <summary>
    /// Ids ("orderings") for objects that are not on the clock. A clock's own orderings are below 0x10000
    /// (ObjectMetadata indexes and sends only those), so these all have bits above 16 set and never collide with them:
    /// a flag of a bit-mask object carries its parent's ordering and bit number, users objects have their own range.
    /// </summary>
    static class FakeObjects
    {
        public const uint SpecialTagBit = 0x01000000u;
        public const uint SpecialTagUsers = 0x00020000u;

        /// <summary>Flag object for bit `bit` (0-31) of the object with ordering `parent`.</summary>
        public static uint Bit(uint parent, uint bit) { return SpecialTagBit | ((bit & 0x1F) << 16) | (parent & 0xFFFF); }
        public static uint Users(uint index) { return SpecialTagUsers | (index & 0xFFFF); }
    }
}
