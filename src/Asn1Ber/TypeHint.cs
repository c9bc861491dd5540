using System;

namespace Asn1Ber
{
    /// <summary>
    /// Plain uint constants rather than an enum, so any uint can be passed where a hint is
    /// expected.
    /// </summary>
    class TypeHint
    {
        public const uint Flag = 1; // This is a flag
        public const uint Uint = 2; // This should be interpeted as an unsigned integer
        public const uint Int = 3; // This should be intepreted as a signed integer
        public const uint Enum = 4; // This should be interpreted as an enumeration (defined in SNMP)
        public const uint Binary = 5; // This is raw data, intepret it as you see fit
        public const uint String = 6; // This should be interpreted as a UTF-8 string
        public const uint OID = 7; // This is an OID
        public const uint IPAddress = 8; // This is a 32-bit IP Address, should be converted to dotted decimal for display
    }
}
