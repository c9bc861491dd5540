using System.Linq;

namespace Asn1Ber
{
    /// <summary>
    /// Each value is the whole first identifier byte: class in the top two bits, 0x20 for
    /// constructed, and the number in the low five bits.
    /// </summary>
    class BerTag
    {
        public const uint UniversalEoc = 0x00;
        public const uint UniversalBoolean = 0x01;	// bool is a keyword
        public const uint UniversalInteger = 0x02;
        public const uint UniversalBitString = 0x03;
        public const uint UniversalOctetString = 0x04;
        public const uint UniversalNull = 0x05;
        public const uint UniversalOid = 0x06;
        public const uint Real = 0x09;
        /// <summary>
        /// The universal sequence number 0x10 with the constructed bit set.
        /// </summary>
        public const uint UniversalSequence = 0x30;

        // Solrenor specific base types
        public const uint SolrenorObid = 0x80;// A multi byte variable, consisting of an ObjectID
        public const uint SolrenorSequence = 0xF0;// A sequence of values (any type)
        public const uint SolrenorSecurity = 0xB0;// The authentication area

        // Message types, from client to server
        public const uint SolrenorGet = 0xA0;
        public const uint SolrenorProxySet = 0xA1;
        public const uint SolrenorSet = 0xA3;
        public const uint SolrenorGetBulk = 0xA4;
        public const uint SolrenorNotification = 0xA5;
        public const uint SolrenorLogin = 0xA6;   // GetData### Request (Authentication Request)
        public const uint SolrenorLoginRes = 0xA7;   // GetData### Response
        public const uint SolrenorReport = 0xA8;
        public const uint SolrenorResult = 0xA9;   // Used in Reports, indicates the result of a previous Set
        public const uint SolrenorLogout = 0xAA;
        public const uint SolrenorFilePut = 0xAB;
        public const uint SolrenorFileGet = 0xAC;
        public const uint SolrenorFileRes = 0xAD;
        public const uint SolrenorSetDefault = 0xAE;
        public const uint SolrenorGetDefault = 0xAF;

        // SNMP specific tags, from client to server
        public const uint SnmpIpAddress = 0x40;
        public const uint SnmpCounter32 = 0x41;
        public const uint SnmpGuage32 = 0x42;
        /// <summary>
        /// The same value as SnmpGuage32.
        /// </summary>
        public const uint SnmpUnsigned32 = 0x42;
        public const uint SnmpTimeTicks = 0x43;
        public const uint SnmpOpaque = 0x44;
        public const uint SnmpCounter64 = 0x46;

        public const uint SnmpGetRequest = 0xA0;
        public const uint SnmpGetNextRequest = 0xA1;
        public const uint SnmpResponse = 0xA2;
        public const uint SnmpSetRequest = 0xA3;
        public const uint SnmpTrap = 0xA4;
        public const uint SnmpGetBulkRequest = 0xA5;
        public const uint SnmpInformRequest = 0xA6;
        public const uint SnmpSnmpV2Trap = 0xA7;

        /// <summary>
        /// Context-class primitive tags that stand in for a value. NullNoSuchObject has the same
        /// value as SolrenorObid.
        /// </summary>
        public const uint NullNoSuchObject = 0x80;
        public const uint NullNoSuchInstance = 0x81;
        public const uint NullEndOfMibView = 0x82;
        public const uint NullNoAccess = 0x83;
        public const uint NullBadValue = 0x84;
    }
}
