/*
 * Holds one SNMP value as a normalized string payload together with its base type, access mode,
 * tag, constraints and error state, and converts it to and from .NET types and big-endian byte
 * arrays. Every write goes through set_payload, which normalizes the text, marks the element as
 * holding a value, and raises ValueChanged only when the payload text actually changes. Each
 * constructor subscribes the owning SnmpSet's sub_value_change to that event only after the
 * initial value is stored, so building an element never notifies the set. Typed getters re-parse
 * the payload on every read and fall back to zero, false or an empty result when it does not
 * parse. Static helpers move values between elements and byte arrays and pack or unpack bit fields
 * under a 32-bit mask, and CommonConstraints picks enum or bit-mask constraints for a dotted name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Snmp
{
    /// <summary>
    /// A class for interpreting SNMP data types
    /// </summary>
    class SnmpElement
    {
        /// SNMP access types
        public enum AccessType
        {
            /// Not applicable
            None = 0,
            /// ReadOnly 
            ReadOnly = 1,
            /// ReadWrite
            ReadWrite = 3
        };

        /// SNMP base types
        public enum Base
        {
            /// NULL
            Null    = 0,
            /// Boolean
            Boolean = 1,
            /// Integer
            Integer = 2,
            /// Unsigned
            Unsigned = 3,
            /// 64bit signed integer
            Integer64 = 4,
            /// 64bit unsigned integer
            Unsigned64 = 5,
            /// Decimal
            Decimal = 6,
            /// Null-terminated string of arbitrary length
            String = 7,
            /// SNMP Style Object Identifier
            OID = 8,
            /// Binary data
            Binary = 9,
            /// IPv4 dotted quad
            IPAddress = 10,
        };

        /// SNMP error types
        public enum Error
        {
            /// No Error
            None = 0,
            /// Cannot access value
            NoAccess = 1,
            /// Value was not found in doc
            NoObject = 2,
            /// Value for tag is invalid
            BadValue = 3,
            /// Element is at end of the iteration
            EndOfMib = 4
        };

        /// Registers to receive value change notifications
        public EventHandler ValueChanged;

        /// <summary>
        /// Owning set; when non-null, every constructor subscribes its sub_value_change handler to
        /// ValueChanged.
        /// </summary>
        private SnmpSet set;
        private UInt32 tag;
        private AccessType access;
        /// <summary>
        /// Canonical text that every typed getter re-parses: decimal digits for integers,
        /// "True"/"False" for parsable Boolean text, invariant-culture text for Decimal,
        /// dot-separated numbers for OID, and hyphen-separated hex bytes such as "C0-A8-00-01" for
        /// Binary and IPAddress. Null means no payload.
        /// </summary>
        private String payload;
        /// <summary>
        /// Changed only by the error constructor, the copying constructor and assigning another
        /// SnmpElement to Value; set_payload never touches it, so an element created with an error
        /// keeps that error through later value writes and IsSet stays false.
        /// </summary>
        private Error error;
        private Base baseType;
        private SnmpConstraints constraints;
        /// <summary>
        /// Set to true by every set_payload call, even one storing null; the constructors overwrite
        /// it afterwards so an element built from null, or holding an error, reports false.
        /// </summary>
        private Boolean hasValue;

        /// Creates a blank but functional object
        /// <param name="set_">Set to contain the object</param>
        /// <param name='cpy'>Reference object</param>
        public SnmpElement(SnmpSet set_, SnmpElement cpy)
        {
            // Fields are copied directly rather than through set_payload, so no ValueChanged is
            // raised and the copy keeps the source's hasValue, error and payload text as they are.
            // Handlers attached to cpy are not carried over; only the new set's handler is
            // attached below.
            if (cpy != null)
            {
                access = cpy.access;
                
                if( cpy.payload != null )
                {
                    payload = new string( cpy.payload.ToCharArray() );
                } else {
                    payload = null;
                }

                error = cpy.error;
                baseType = cpy.baseType;
                constraints = cpy.constraints;
                tag = cpy.tag;
                hasValue = cpy.hasValue;
            }
            else
            {
                // With no source this takes the Value setter's null branch, set_payload(Base.Null,
                // null), which leaves the payload null and type Null but sets hasValue to true;
                // the next line undoes that.
                Value = cpy;
                hasValue = false;
            }

            set = set_;
            if (set != null)
            {
                // Subscribed only after the fields are filled in, so construction never calls back
                // into the set.
                ValueChanged += new EventHandler(set.sub_value_change);
            }
        }

        /// Creates an element with an arbitrary value
        /// <param name="set_">Set to contain the object</param>
        /// <param name='newValue'>Reference value</param>
        public SnmpElement(SnmpSet set_, object newValue)
        {
            // The Value setter infers the base type from the runtime type of newValue; hasValue is
            // recomputed afterwards because set_payload always leaves it true.
            Value = newValue;
            set = set_;
            constraints = null;
            hasValue = newValue != null;

            if (set != null)
            {
                ValueChanged += new EventHandler(set.sub_value_change);
            }
        }

        /// Creates an element with a string value and type hint
        /// <param name="set_">Set to contain the object</param>
        /// <param name='newValue'>Reference value</param>
        /// <param name="typeHint">Hint on the SNMP type of the object</param>
        public SnmpElement(SnmpSet set_, string newValue, Base typeHint)
        {
            set_payload( typeHint, newValue );
            set = set_;
            constraints = null;
            hasValue = newValue != null;

            if (set != null)
            {
                ValueChanged += new EventHandler(set.sub_value_change);
            }
        }

        /// Create an element that contains an error
        /// <param name="set_">Set to contain the object</param>
        /// <param name='err'>Error to contain</param>
        public SnmpElement(SnmpSet set_, Error err)
        {
            // An error element has no payload and type Null, so IsError is true whenever err is
            // not Error.None, and IsSet is false.
            payload = null;
            error = err;
            baseType = Base.Null;
            constraints = null;
            hasValue = false;

            set = set_;
            if (set != null)
            {
                ValueChanged += new EventHandler(set.sub_value_change);
            }
        }

        /// Converts a SnmpElement into a raw byte array
        /// <param name='elt'>Element to convert</param>
        /// <returns>Element value without applying auto extension</returns>
        public static byte[] convert_to_bytes(SnmpElement elt)
        {
            // Returns null for Null, Boolean, String, OID and IPAddress, which have no case here.
            // Numeric types come out at the full fixed width of the .NET type with BitConverter's
            // host-order bytes reversed, i.e. most significant byte first on a little-endian host,
            // with no trimming: Int32 -123 gives FF FF FF 85.
            byte[] ret = null;
            switch (elt.BaseType)
            {
            case Base.Binary:
                ret = elt.ByteArray;
                break;

            case Base.Decimal:
                {
                    // Decimal.GetBits yields the lo, mid, hi and flags words; after concatenating
                    // their bytes and reversing the whole list, the 16 bytes hold flags, hi, mid,
                    // lo, each most significant byte first on a little-endian host, which is the
                    // layout convert_bytes_to_value reads back.
                    var data = new List<byte>();
                    foreach (var i in Decimal.GetBits(elt.Decimal).Select(x => BitConverter.GetBytes(x))) data.AddRange(i);
                    data.Reverse();
                    ret = data.ToArray();
                }
                break;

            case Base.Integer:
                ret = BitConverter.GetBytes(elt.Int32).Reverse().ToArray();
                break;

            case Base.Unsigned:
                ret = BitConverter.GetBytes(elt.UInt32).Reverse().ToArray();
                break;

            case Base.Integer64:
                ret = BitConverter.GetBytes(elt.Int64).Reverse().ToArray();
                break;

            case Base.Unsigned64:
                ret = BitConverter.GetBytes(elt.UInt64).Reverse().ToArray();
                break;
            }
            return ret;
        }

        /// Extends a byte set to a fixed length, retaining significance
        /// <param name="bytes">Source byte array</param>
        /// <param name="len">New length</param>
        /// <param name='signed'>True to sign extend</param>
        /// <returns>A new array can be returned if the array was expanded</returns>
        /// <remarks>Big Endian mode only</remarks>
        public static byte[] reverse_and_extend(byte[] bytes, UInt32 len, Boolean signed)
        {
            byte[] buffer;

            // Short input is right-aligned in a len-byte buffer and padded at the front so it
            // keeps its magnitude; with signed set and the top bit of the first byte set, the
            // padding is 0xFF. Example: {0xFF, 0x85}, len 4, signed gives FF FF FF 85, reversed to
            // 85 FF FF FF, which BitConverter.ToInt32 reads as -123 on a little-endian host.
            if (bytes.Length <= len)
            {
                byte extension = 0;
                buffer = new byte[(int)len];
                Array.Copy(bytes, 0, buffer, len - bytes.Length, bytes.Length);

                // The length check keeps an empty input from being indexed; it is never sign
                // extended and yields an all-zero buffer.
                if (signed && bytes.Length > 0 && (bytes[0] & 0x80) != 0)
                    extension = 0xFF;

                for( int i = 0; i < len - bytes.Length; i++ )
                    buffer[i] = extension;
            }
            else
            {
                // Throw away excess data. Ok because we work from the end of the array.
                buffer = new byte[len];
                // Keeps the last len bytes, the least significant in big-endian order:
                // {01,02,03,04,05} with len 4 keeps 02 03 04 05.
                Array.Copy(bytes, bytes.Length - len, buffer, 0, len);
            }

            // Reversal turns the big-endian buffer into the least-significant-first order the
            // BitConverter.To* readers expect on a little-endian host.
            buffer = buffer.Reverse().ToArray();

            return buffer;
        }

        /// Loads a byte Array directly into an element, coercing it to the correct type
        /// <param name="bytes">Source byte array</param>
        /// <param name="elt">Element to load</param>
        public static void convert_bytes_to_value( byte[] bytes, SnmpElement elt )
        {
            byte[] buffer;
            // The element's current BaseType chooses the decoding, so it must be set before
            // calling; Boolean, String, OID, IPAddress and Null elements are left unchanged. The
            // numeric setters go through set_payload and may raise ValueChanged.
            Base baseType = elt.BaseType;
            switch( baseType )
            {
            // Binary stores the bytes as given, with no padding or truncation.
            case Base.Binary:
                elt.ByteArray = bytes;
                break;

            case Base.Decimal:
                {
                    // Pads to 16 bytes without sign extension and reverses, so the four words read
                    // below are lo, mid, hi and flags, the order the decimal(int[]) constructor
                    // takes, undoing convert_to_bytes. A flags word that constructor rejects makes
                    // it throw.
                    buffer = reverse_and_extend(bytes, 16, false);

                    int[] bits = new int[4];
                    
                    for( int i = 0; i+3 < buffer.Length; i += 4 )
                        bits[i/4] = BitConverter.ToInt32(buffer, i);

                    elt.Decimal = new decimal(bits);
                }
                break;

            case Base.Integer:
                // Input longer than 4 bytes keeps only its last 4; shorter input is sign extended,
                // so {0x80} decodes here as -128, while the Unsigned case decodes it as 128.
                buffer = reverse_and_extend(bytes, 4, true);
                elt.Int32 = BitConverter.ToInt32( buffer, 0 );
                break;

            case Base.Integer64:
                buffer = reverse_and_extend(bytes, 8, true);
                elt.Int64 = BitConverter.ToInt64( buffer, 0 );
                break;

            case Base.Unsigned:
                buffer = reverse_and_extend(bytes, 4, false);
                elt.UInt32 = BitConverter.ToUInt32( buffer, 0 );
                break;

            case Base.Unsigned64:
                buffer = reverse_and_extend(bytes, 8, false);
                elt.UInt64 = BitConverter.ToUInt64( buffer, 0 );
                break;

            }
        }

        /// Process a byte array with a bit mask
        /// <param name="bytes">Source byte array</param>
        /// <param name="mask">Data mask</param>
        /// <param name="shift">Shift value</param>
        /// <returns>Processed byte array as a UInt32</returns>
        public static UInt32 extract_byte_mask(byte[] bytes, UInt32 mask, out byte shift)
        {
            // Mask and data are both treated as big-endian: maskArray[0] is the mask's most
            // significant byte and lines up with bytes[0]. Data positions past the end of bytes
            // count as zero, and bytes beyond the fourth are ignored.
            byte[] maskArray = BitConverter.GetBytes(mask).Reverse().ToArray();
            byte[] buffer = new byte[maskArray.Length];
            UInt32 nonZero = 0;
            UInt32 lowBit = 0;
            byte thisByte;

            for( UInt32 pos = 0; pos < maskArray.Length; pos++ )
            {
                // nonZero ends as the index of the last, least significant, non-zero mask byte; it
                // stays 0 for an all-zero mask.
                if( maskArray[pos] != 0 )
                    nonZero = pos;
                buffer[pos] = (byte)((pos < bytes.Length ) ? (bytes[pos] & maskArray[pos]) : 0);
            }

            thisByte = maskArray[nonZero];
            if( thisByte != 0 )
            {
                // Counts trailing zero bits in that mask byte; the thisByte != 0 test keeps the
                // loop from spinning forever on an all-zero mask.
                while( (thisByte & 0x1) == 0 )
                {
                    thisByte >>= 1;
                    lowBit += 1;
                }
            }
            // shift is the bit position of the mask's lowest set bit. For mask 0x00000FF0, nonZero
            // is 3 and lowBit 4, giving 4; for 0xFF000000, nonZero is 0 and lowBit 0, giving 24.
            shift = (byte)(lowBit + 8 * ( maskArray.Length - ( nonZero + 1 ) ));

            // Every byte after the last mask byte is zero after masking, so dropping them performs
            // the whole-byte part of the right shift.
            Array.Resize<byte>(ref buffer, ((int)nonZero) + 1);

            if( lowBit != 0 )
            {
                // Shifts the big-endian buffer right by lowBit bits: the bits pushed out of the
                // bottom of each byte are carried into the top of the next, less significant,
                // byte. Example: mask 0x0FF0 over data 00 00 AB CD masks to 00 00 0B C0 and shifts
                // to 00 00 00 BC.
                byte carry = 0;
                for( int i = 0; i < buffer.Length; i++ )
                {
                    byte newCarry = (byte)(buffer[i] << ((byte)(8 - lowBit)));
                    buffer[i] >>= (byte)lowBit;
                    buffer[i] |= carry;
                    carry = newCarry;
                }
            }

            // Reversing gives least-significant-first order and Resize pads with zero high bytes
            // up to 4, so the example above returns 0xBC, and an all-zero mask returns 0.
            buffer = buffer.Reverse().ToArray();
            Array.Resize<byte>(ref buffer, 4);

            return BitConverter.ToUInt32(buffer, 0);
        }

        /// Encode a value back into a byte array
        /// <param name="bytes">Target byte array</param>
        /// <param name="mask">Data mask</param>
        /// <param name="val">Value to apply</param>
        public static void encode_byte_mask(byte[] bytes, UInt32 mask, UInt32 val)
        {
            // Works as the inverse of extract_byte_mask: val is shifted left by the number of
            // trailing zero bits in mask so it lands in the masked field, then cut to the mask.
            // With an all-zero mask, val is shifted out to 0.
            for(int posn=0;posn<32;posn++)
            {
                if((mask&(1<<posn))!=0) { break; }
                val<<=1;
            }
            val&=mask;            
            byte[] mask_buffer=BitConverter.GetBytes((mask)).Reverse().ToArray();
            byte[] val_buffer=BitConverter.GetBytes((val)).Reverse().ToArray();
            // bytes is updated in place as big-endian: bits outside the mask keep their old value
            // and masked bits take val's. Example: mask 0x0FF0 and val 0xBC over 00 00 A0 0D gives
            // 00 00 AB CD, which extract_byte_mask reads back as 0xBC. Only the first four bytes
            // are touched, and a shorter array gets just the positions it has.
            for(uint posn=0;posn<mask_buffer.Length;posn++)
            {
                if(posn<bytes.Length)
                {
                    bytes[posn]&=((byte)(~mask_buffer[posn]));
                    bytes[posn]|=val_buffer[posn];
                }
            }
        }

        /// Raise value change event
        protected void OnValueChanged(EventArgs e)
        {
            // ValueChanged stays null when no set was given, so invoking it unchecked would throw.
            if (ValueChanged != null)
                ValueChanged(this, e);
        }

        /// Gets and sets the access attribute of this value
        public AccessType Access
        {
            get { return access; }
            set { access = value; }
        }

        /// Gets a string from the Access attribute
        public string AccessString
        {
            get
            {
                // Any access value other than ReadOnly and ReadWrite, including None, reads as
                // "none".
                switch( access )
                {
                case AccessType.ReadOnly: return "ro";
                case AccessType.ReadWrite: return "rw";
                default: return "none";
                }
            }
        }

        /// Gets and sets to the tag of this value
        public UInt32 Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// Gets and sets the type of this value      
        public Base BaseType
        {
            get { return baseType; }
            set { baseType = value; }
        }

        /// Gets the type to be used when this value is marshalled
        /// <value> <c>null</c> if Null </value>
        public Type ManagedType
        {
            get
            {
                // Null has no case of its own and yields null.
                switch (baseType)
                {
                    case Base.Binary: return typeof(byte[]);
                    case Base.Boolean: return typeof(Boolean);
                    case Base.Decimal: return typeof(Decimal);
                    case Base.Integer: return typeof(Int32);
                    case Base.Integer64: return typeof(Int64);
                    case Base.IPAddress: return typeof(IPAddress);
                    case Base.OID: return typeof(uint[]);
                    case Base.String: return typeof(string);
                    case Base.Unsigned: return typeof(uint);
                    case Base.Unsigned64: return typeof(ulong);
                    default: return null;
                }
            }
        }

        /// Gets and sets the constraints attached to this value
        /// <value> <c>null</c> if unconstrained </value>
        public SnmpConstraints Constraints
        {
            get { return constraints; }
            set { constraints = value; }
        }

        /// Gets and sets the generic value of this element
        /// <value> default value for this type </value>
        /// <remarks>
        /// Assigning a generic value tries to infer the correct base type for the value.
        /// The following assignments will fail:
        /// <list>
        /// <item>Enums</item>
        /// </list>
        /// </remarks>
        public Object Value
        {
            get
            {
                // Each read parses payload afresh under the current baseType; a null or unparsable
                // payload yields a boxed zero of the matching type, or false for Boolean.
                switch( baseType )
                {
                case Base.Boolean:
                    {
                        Boolean val;
                        if( payload != null && Boolean.TryParse( payload, out val ) )
                            return val;
                        else
                            return false;
                    }

                case Base.Integer:
                    {
                        Int32 val;
                        if( payload != null && Int32.TryParse( payload, out val ) )
                            return val;
                        else
                            return 0;
                    }

                case Base.Unsigned:
                    {
                        UInt32 val;
                        if( payload != null && UInt32.TryParse( payload, out val ) )
                            return val;
                        else
                            return 0U;
                    }

                case Base.Integer64:
                    {
                        Int64 val;
                        if( payload != null && Int64.TryParse( payload, out val ) )
                            return val;
                        else
                            return 0L;
                    }

                case Base.Unsigned64:
                    {
                        UInt64 val;
                        if( payload != null && UInt64.TryParse( payload, out val ) )
                            return val;
                        else
                            return (UInt64)0;
                    }

                case Base.Decimal:
                    {
                        Decimal val;
                        if( payload != null && Decimal.TryParse( payload, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val ) )
                            return val;
                        else
                            return 0M;
                    }

                // Binary and IPAddress both decode the hex payload, so an IPAddress element reads
                // back as its address bytes, e.g. {192, 168, 0, 1}.
                case Base.Binary:
                    {
                        return this.ByteArray;
                    }

                case Base.IPAddress:
                    {
                        return this.ByteArray;
                    }

                case Base.OID:
                    {
                        return this.OID;
                    }

                // Null and String return the raw payload, which may be null.
                default:
                    return payload;
                }
            }

            set
            {
                if (value != null)
                {
                    // Copying from another element takes its access, error, type, constraints and
                    // tag, then stores its payload through set_payload, so ValueChanged fires if
                    // the text differs and hasValue becomes true.
                    if (value is SnmpElement)
                    {
                        access      = ((SnmpElement)value).access;
                        error       = ((SnmpElement)value).error;
                        baseType    = ((SnmpElement)value).baseType;
                        constraints = ((SnmpElement)value).constraints;
                        tag         = ((SnmpElement)value).tag;

                        if (((SnmpElement)value).payload != null)
                        {
                            set_payload( baseType, ((SnmpElement)value).payload );
                        }
                        else
                        {
                            set_payload( baseType, null );
                        }
                    }
                    else
                    {
                        // Inference tests the boxed runtime type; a boxed enum matches none of
                        // these checks, and like a string or any other unmatched object it is
                        // stored as Base.String with its ToString() text.
                        if (value is int || value is short || value is sbyte)
                        {
                            baseType = Base.Integer;
                        }
                        else if (value is uint || value is ushort || value is byte)
                        {
                            baseType = Base.Unsigned;
                        }
                        else if (value is long)
                        {
                            baseType = Base.Integer64;
                        }
                        else if (value is ulong)
                        {
                            baseType = Base.Unsigned64;
                        }
                        else if (value is bool)
                        {
                            baseType = Base.Boolean;
                        }
                        else if (value is decimal)
                        {
                            baseType = Base.Decimal;
                        }
                        else if (value is double)
                        {
                            // A double is stored as Decimal text, so reading Value back yields a
                            // decimal, not a double.
                            baseType = Base.Decimal;
                        }
                        else if (value is IPAddress)
                        {
                            // The address's dotted ToString() text is turned into hyphenated hex
                            // bytes by set_payload.
                            baseType = Base.IPAddress;
                        }
                        else if (value is byte[])
                        {
                            // The ByteArray setter stores the bytes, and the early return skips
                            // the string path below.
                            if (baseType != Base.Binary && baseType != Base.IPAddress)
                                baseType = Base.Binary;

                            ByteArray = (byte[])value;
                            return;
                        }
                        else if (value is UInt32[])
                        {
                            // A UInt32 array is stored as dotted OID text by the OID setter.
                            OID = (UInt32[])value;
                            return;
                        }
                        else
                            baseType = Base.String;

                        // Decimal text uses the invariant culture so the Decimal and Double
                        // getters, which also parse with the invariant culture, read it back
                        // whatever the current culture; other types use their default ToString().
                        set_payload( baseType, baseType == Base.Decimal ? Convert.ToString( value, System.Globalization.CultureInfo.InvariantCulture ) : value.ToString() );
                    }
                }
                else
                {
                    // Null clears the payload but keeps the current base type, and hasValue still
                    // becomes true.
                    set_payload( baseType, null );
                }
            }
        }

        /// True if the underlying value is not pending
        public Boolean HasValue
        {
            get { return hasValue; }
        }

        /// <summary>
        /// True if the underlying object is set and no error
        /// </summary>
        public Boolean IsSet()
        {
            // Only a null payload counts as unset; an empty string with no error is set.
            return payload != null && error == Error.None;
        }

        /// <summary>
        /// True if the underlying object is set and no error
        /// </summary>
        public Boolean IsValid { get { return IsSet (); } }
        /// <summary>
        /// True if the underlying object is in an error state
        /// </summary>
        public Boolean IsError { get { return payload == null && error != Error.None; } }

        /// Directly sets the payload and type of this SNMP element
        public bool set_payload( Base tpe, String newPayload  )
        {
            IPAddress val;
            if( tpe == Base.IPAddress && newPayload != null && IPAddress.TryParse( newPayload, out val ) ) 
            {
                newPayload = BitConverter.ToString(val.GetAddressBytes());
            }
            else
            {
                Boolean bval;
                // Parsable Boolean text such as "true" is stored as "True" or "False"; other text
                // is kept as given.
                if( tpe == Base.Boolean && newPayload != null && Boolean.TryParse( newPayload, out bval ) )
                {
                    newPayload = bval.ToString();
                }
            }

            // Only String payloads are cut at the first NUL character; text after an embedded NUL
            // is discarded.
            if( tpe == Base.String && newPayload != null )
            {
                // Truncate at Null
                int pos = newPayload.IndexOf( '\0' );
                if( pos >= 0 )
                    newPayload = newPayload.Substring( 0, pos );
            }

            // Change is judged by string value after normalization. Type and hasValue are updated
            // even when the text is equal, but ValueChanged fires only when the text differs, so
            // changing only the base type does not notify the set. Returns whether the payload
            // changed.
            bool ret = payload != newPayload;
            hasValue = true;
            baseType = tpe;
            payload  = newPayload;

            if( ret )
                OnValueChanged(new EventArgs());

            return ret;
        }

        /// Gets and sets the value of this element as a boolean
        public Boolean Bool
        {
            get
            {
                Boolean val = false;
                if( payload != null && Boolean.TryParse( payload, out val ) )
                {
                    return val;
                }
                else
                    return false;
            }

            set
            {
                set_payload( Base.Boolean, value.ToString() );
            }
        }

        /// Gets and sets the value of this element as an unsigned 32-bit integer
        public UInt32 UInt32
        {
            get
            {
                UInt32 val = 0;
                if( payload != null && !UInt32.TryParse( payload, out val ) )
                {
                    // Text that is not an unsigned number is read as a boolean: "True" gives 1 and
                    // anything else, including "False" or "-5", gives 2. A null payload gives 0.
                    val = Bool ? ( 1U ) : ( 2U );
                }
                return val;
            }

            set
            {
                set_payload( Base.Unsigned, value.ToString() );
            }
        }

        /// Gets and sets the value of this element as a signed 32-bit integer
        public Int32 Int32
        {
            get
            {
                Int32 val = 0;
                if( payload != null && !Int32.TryParse( payload, out val ) )
                {
                    // Same mapping as UInt32: unparsable text gives 1 for "True" and 2 otherwise,
                    // and text beyond the Int32 range, such as "3000000000", also lands here and
                    // gives 2.
                    val = Bool ? ( 1 ) : ( 2 );
                }
                return val;
            }

            set
            {
                set_payload( Base.Integer, value.ToString() );
            }
        }

        /// Gets and sets the value of this element as a 64-bit unsigned integer
        public UInt64 UInt64
        {
            get
            {
                // Unlike the 32-bit getters, an unparsable payload simply gives 0.
                UInt64 val;
                if( payload != null && UInt64.TryParse( payload, out val ) )
                {
                    return val;
                }
                else
                    return 0U;
            }

            set
            {
                set_payload( Base.Unsigned64, value.ToString() );
            }
        }

        /// Gets and sets the value of this element as a 64-bit signed integer
        public Int64 Int64
        {
            get
            {
                Int64 val = 0;
                if( payload != null && Int64.TryParse( payload, out val ) )
                {
                    return val;
                }
                else
                    return 0;
            }

            set
            {
                set_payload( Base.Integer64, value.ToString() );
            }
        }

        /// Gets and sets the value of this element as a double
        public Double Double
        {
            get
            {
                Double dbl = 0.0;

                // Parsing accepts exponents and uses the invariant culture, matching how the
                // Double and Decimal setters format their text.
                if (payload != null &&
                    Double.TryParse(payload,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out dbl))
                    return dbl;

                return 0.0;
            }

            set
            {
                // Stored as Base.Decimal text; NaN or a value outside decimal's range still reads
                // back through Double but gives 0 through Decimal and Value.
                set_payload(Base.Decimal, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// Gets and sets the value of this element as a decimal
        public Decimal Decimal
        {
            get
            {
                Decimal dbl = 0;

                if (payload != null &&
                    Decimal.TryParse(payload,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out dbl))
                    return dbl;

                return 0;
            }

            set
            {
                set_payload(Base.Decimal, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// Gets and sets the value of this element as a string
        public String String
        {
            get
            {
                if( payload == null )
                {
                    return "";
                }
                if( BaseType == Base.IPAddress )
                {
                    return new System.Net.IPAddress( ByteArray ).ToString();
                }
                return payload;
            }
            set
            {
                set_payload( Base.String, value );
            }
        }

        /// Gets and sets the value of this element as an IPv4 Address
        public IPAddress IPv4
        {
            get
            {
                // Decodes any payload type as hex bytes; a null payload gives an empty array,
                // which the IPAddress constructor rejects with an exception.
                return new System.Net.IPAddress( ByteArray );
            }
            set
            {
                // Goes through the ByteArray setter, so an element that is not already IPAddress
                // or Binary becomes Binary, not IPAddress.
                ByteArray = value.GetAddressBytes();
            }
        }

        /// Gets and sets the value of this element as an SNMP Object ID
        public UInt32[] OID
        {
            get
            {
                // Splits on '.' and parses each piece as UInt32, skipping pieces that do not
                // parse, including empty ones from a leading or doubled dot: "1.3..6" gives {1, 3,
                // 6} and "" gives an empty array.
                if( payload == null ) return null;
                int itpos = 0;
                int next;
                // The capacity is only a sizing estimate; the list grows as needed.
                var components = new List<UInt32>((payload.Length+1) / 3);
                do
                {
                    string elem;
                    if( (next = payload.IndexOf('.', itpos )) < 0 )
                    {
                        elem = payload.Substring( itpos );
                    }
                    else
                    {
                        elem = payload.Substring( itpos, next - itpos );
                    }

                    UInt32 comp;
                    if( UInt32.TryParse( elem, out comp ) )
                    {
                        components.Add( comp );
                    }
                    // When no dot remains, next is -1, so itpos becomes 0 and the while test ends
                    // the loop.
                    itpos = next + 1;
                }
                while( next != -1 );
                return components.ToArray();
            }

            set
            {
                // Components are joined with leading dots and the first character is dropped, so
                // {1, 3, 6} is stored as "1.3.6"; an empty array is stored as "0".
                if( value.Count() > 0 )
                {
                    var pVal = new StringBuilder();
                    foreach( var c in value )
                    {
                        pVal.Append(".");
                        pVal.Append(c);

                    }
                    set_payload( Base.OID, pVal.ToString(1, pVal.Length - 1) );
                }
                else
                {
                    set_payload( Base.OID, new String('0', 1));
                }
            }
        }

        /// Gets and sets the value of this element as an array of bytes
        public byte[] ByteArray
        {
            get
            {
                int itpos = 0;
                int next;

                // Reads any payload as hyphen-separated hex bytes whatever its base type, skipping
                // pieces that do not parse: "0A-ff" gives {0x0A, 0xFF}, and an Integer payload
                // "12" reads as {0x12}.
                if( payload == null || payload == "" ) return new byte[0];

                var components = new List<byte>((payload.Length+1) / 3);

                do
                {
                    string elem;
                    if( (next = payload.IndexOf('-', itpos )) < 0 )
                    {
                        elem = payload.Substring( itpos );
                    }
                    else
                    {
                        elem = payload.Substring( itpos, next - itpos );
                    }

                    byte comp;
                    if( Byte.TryParse( elem, System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out comp ) )
                    {
                        components.Add( comp );
                    }

                    itpos = next + 1;
                }
                while( next != -1 );

                return components.ToArray();
            }
            set
            {
                Base oldType = baseType;

                // Keeps an IPAddress or Binary type and turns every other type into Binary.
                // BitConverter.ToString writes the hyphenated hex form the getter parses, and an
                // empty array is stored as "", which reads back as an empty array.
                if( baseType != Base.Binary && baseType != Base.IPAddress )
                {
                    oldType = Base.Binary;
                }

                set_payload(oldType, BitConverter.ToString(value));
            }
        }

        /// <summary>
        /// Returns a fixed enum table for each listed dotted name, ignoring isEnum and hints; any
        /// other name builds constraints from hints, or returns null, meaning unconstrained, when
        /// hints is null. Each table maps a display label to its numeric code.
        /// </summary>
        public static SnmpConstraints CommonConstraints(string arrayBase, bool isEnum, List<Tuple<UInt32, string, char>> hints)
        {
            SnmpConstraints ret = null;
            switch (arrayBase)
            {
                case "system.security_policy.password_count":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"one",1},
                        {"two",2}
                    });
                    break;
                case "user.own.auth_method":
                case "user.own.new_auth_method":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"none",0},
                        {"md5",1},
                        {"sha",2},
                        {"any",3}
                    });
                    break;
                case "user.own.priv_method":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"none",0},
                        {"des",1},
                        {"aes",2},
                        {"any",3}
                    });
                    break;
                case "clock.source":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"none",0},
                        {"GPS",1},
                        {"IRIG-B",2},
                        {"PTP",3},
                        {"NTP",4},
                        {"TEST",5},
                        {"PEER",6}
                    });
                    break;
                case "clock.state":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"out of sync",0},
                        {"holdover",1},
                        {"in sync",2} 
                    });
                    break;
                // One table serves the clock and every source accuracy name, with codes from 0 for
                // the finest step up to 19 for BAD.
                case "clock.accuracy":
                case "source.ptp.accuracy":
                case "source.ntp.accuracy":
                case "source.trimble.accuracy":
                case "source.peer.accuracy":
                case "source.irig.accuracy":
                case "source.test.accuracy":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"1 nS",0},
                        {"10 nS",1},
                        {"25 nS",2},
                        {"100 nS",3},
                        {"250 nS",4},
                        {"1 uS",5},
                        {"2.5 uS",6},
                        {"10 uS",7},
                        {"25 uS",8},
                        {"100 uS",9},
                        {"250 uS",10},
                        {"1 mS",11},
                        {"2.5 mS",12},
                        {"10 mS",13},
                        {"25 mS",14},
                        {"100 mS",15},
                        {"250 mS",16},
                        {"1 S",17},
                        {"10 S",18},
                        {"BAD",19}
                    });
                    break;
                case "localtime.ldt_on.day_of_week":
                case "localtime.ldt_off.day_of_week":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Fixed Date",0},
                        {"Sunday",1},
                        {"Monday",2}, 
                        {"Tuesday",3},
                        {"Wednesday",4},
                        {"Thursday",5},
                        {"Friday",6},
                        {"Saturday",7} 
                    });
                    break;
                case "localtime.ldt_on.month":
                case "localtime.ldt_off.month":
                case "input.irig.afnor.month":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        { "January",   1}, 
                        { "February",  2}, 
                        { "March",     3}, 
                        { "April",     4}, 
                        { "May",       5},
                        { "June",      6}, 
                        { "July",      7}, 
                        { "August",    8}, 
                        { "September", 9},
                        { "October"   ,10}, 
                        { "November"  ,11}, 
                        { "December"  ,12}
                    });
                    break;
                case "test.gps.status":
                case "gps.status":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Overdetermined", 0},
                        {"Doing Fixes", 1},
                        {"Acquiring", 2},
                        {"Bad Geometry", 3}
                    });
                    break;
                case "ptp.port.transport":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Ethernet Default (Layer 2)", 1},
                        {"UDP (Layer 4)", 2},
                        {"Ethernet Non-Forwardable (Layer 2)", 3},
                        {"Ethernet Forwardable (Layer 2)", 4}
                    });
                    break;
                case "ptp.port.delay_mechanism":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"End-to-End (E2E)", 1},
                        {"Peer-to-Peer (P2P)", 2}
                    });
                    break;
                case "ptp.port.profile_id":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Default", 0},
                        {"Power", 1},
                        {"AS", 2},
                        {"LXI", 3},
                        {"Telecom", 4}
                    });
                    break;
                case "ptp.degredation_mode":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Alternative A", 46},
                        {"Alternative B", 181},
                    });
                    break;
                case "output.plugin.type":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"TTL",                0 },
                        {"SERIAL",             4 },
                        {"HV-MOSFET",          5 },
                        {"AM-IRIG (Passive)",  8 },
                        {"None",              12 },
                        {"AM-IRIG (Active)"  ,13 }
                    });
                    break;
                case "subscription.type":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"SNMPv1 (TTM compatable)",128},
                        {"SNMPv1",0},
                        {"SNMPv2",1},
                        {"SNMPv3",3},
                        {"Syslog",7},
						{"Syslog (TTM compatable)",135}
                    });
                    break;
                case "output.type":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Programmable Pulse",0},
                        {"IRIG-B (Stream 1)",1},
                        {"IRIG-B Modified Manchester (Stream 1)",2},
                        {"DCF-77 Emulation",3},
                        {"IRIG-B (Stream 2)",4},
                        {"IRIG-B Modified Manchester (Stream 2)",5},
                        {"Serial Strings",6},
                        {"AM-IRIG-B Modified Manchester (Stream 1)",7},
                        {"AM-IRIG-B Modified Manchester (Stream 2)",8}
                    });
                    break;
                case "output.pulse.frequency_base":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"per-day",0},
                        {"per-hour",1},
                        {"per-minute",2},
                        {"per-second",3}
                    });
                    break;
                case "serial.string":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"GPS",0},
                        {"NGTS",1},
                        {"IRIGJ-17",2},
                        {"Solrenor-A",3},
                        {"Solrenor-B",4},
                        {"Solrenor-C",5},
                        {"Solrenor-D",6},
                        {"Solrenor-E",7},
                        {"Solrenor-F",8},
                        {"GPZDA",9},
                        {"GPRMC",10},
                        {"Solrenor-G",11},
                        {"Debug", 12},
                        {"Solrenor-H", 13}
                    });
                    break;
                case "serial.baud_rate":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"1200",0},
                        {"2400",1},
                        {"4800",2},
                        {"9600",3},
                        {"19200",4},
                        {"38400",5}
                    });
                    break;
                case "serial.parity":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"None",0},
                        {"Odd",1},
                        {"Even",2}
                    });
                    break;
                case "source.ptp.state":
                case "source.ntp.state":
                case "source.trimble.state":
                case "source.peer.state":
                case "source.irig.state":
                case "source.test.state":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Offline",0},
                        {"Unsynced",1},
                        {"Available",2},
                        {"Active",3} 
                    });
                    break;
                case "user.row_status":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Disabled",0},
                        {"Active",1},
                        {"Not in service",2},
                        {"Not ready",3},
                        {"Create and Go",4},
                        {"Create and Wait",5},
                        {"Destroy",6}
                    });
                    break;
                case "source.test.id":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"GPS", 1},
                        {"IRIG-B", 2},
                        {"PTP", 3},
                        {"NTP", 4}
                    });
                    break;
                case "sub_device.access_level":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"None",0},
                        {"Device local settings",1},
                        {"Device local settings and own password",2},
                        {"Local and shared settings",3}
                    });
                    break;
                case "input.irig.afnor.dow.copper":
                case "input.irig.afnor.dow.fibre":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Monday",    1}, 
                        {"Tuesday",   2}, 
                        {"Wednesday", 3},
                        {"Thursday",  4}, 
                        {"Friday",    5}, 
                        {"Saturday",  6}, 
                        {"Sunday",    7} 
                    });
                    break;
                case "input.irig.ieee1344.quality.copper":
                case "input.irig.ieee1344.quality.fibre":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Good",0} ,
                        {"1 nS",1},
                        {"10 nS",2},
                        {"100 nS",3},
                        {"1 uS",4},
                        {"10 uS",5},
                        {"100 uS",6},
                        {"1 mS",7},
                        {"10 mS",8},
                        {"100 mS",9},
                        {"1 S",10},
                        {"10 S",11},
                        {"100 S",12},
                        {"1000 S",13},
                        {"10000 S",14},
                        {"Bad",15}
                    });
                    break;
                // These codes 0, 1 and 3 use the same numbering as AccessType.
                case "group.access.clock":
                case "group.access.debug":
                case "group.access.gps":
                case "group.access.info":
                case "group.access.io":
                case "group.access.maintenance":
                case "group.access.network":
                case "group.access.notifications":
                case "group.access.ntp":
                case "group.access.ptp":
                case "group.access.security":
                case "group.access.test":
                    ret = new SnmpEnumConstraints( new Dictionary<string,int>()
                    {
                        { "None" , 0 },
                        { "Read-only" , 1 },
                        { "Read/Write" , 3 }
                    });
                    break;
                case "input.irig.best_source":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Copper",1}, 
                        {"Fibre",2},
                        {"None",255}
                    });

                    break;
                case "eth.mode":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"10 Mbit Half-Duplex", 0},
                        {"100 MBit Half-Duplex", 1},
                        {"10 MBit Full-Duplex", 2},
                        {"100 MBit Full-Duplex", 3},
                        {"Auto-Negotiate",4}
                    });
                    break;
                case "ipv4.address_mode":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Fixed",1},
                        {"Auto-DHCP",2},
                        {"Auto-Link Local",3}
                    });
                    break;
                case "gps.constellation":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"GPS", 1},
                        {"GLONASS", 2},
                        {"GPS+GLONASS", 3}
                    });
                    break;
                case "host.kind":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"TTM01E", 1},
                        {"TCG01E", 2},
                        {"NTS02E", 3},
                        {"OTCCM300", 4},
                        {"OTCCM400", 5},
                        {"OTCCM200", 6},
                        {"GEC", 7},
                        {"TCG02E_MPH", 8},
                        {"TCG08E", 9},
                        {"TCG02E_T1E1", 10},
                        {"TCG02E", 11},
                        {"N1", 12},
                        {"TNCGE", 13},
                        {"NTSV2", 14},
                        {"TCG01G", 15},
                        {"TCG02G", 16},
                        {"TCG02G_T1E1", 17},
                        {"TCG02G_MPH", 18}
                    });
                    break;
                case "clock.frequency_reference":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"XO", 0},
                        {"TCXO", 1},
                        {"VCTCXO", 2},
                        {"OCXO", 3},
                        {"Rubidium", 4},
                        {"Cesium", 5}
                    });
                    break;
                case "eth.soft_prp.mode":
                    ret = new SnmpEnumConstraints(new Dictionary<string, int>()
                    {
                        {"Off", 0},
                        {"Master", 1},
                        {"Slave", 2}
                    });
                    break;
                case "user.state":
                    ret = new SnmpEnumConstraints( new Dictionary<string, int>()
                    { 
                        {"InActive",0},
                        {"Active",1},
                        {"Initialise",253},
                        {"Delete",254},
                        {"Reset-Password",255}
                    });
                    break;
                default:
                    // Each hint tuple supplies the value in Item1, the label in Item2 and a
                    // character in Item3; labels become dictionary keys, so a repeated label makes
                    // ToDictionary throw.
                    if (hints != null)
                    {
                        // Enum hints map each label to its value cast to int; otherwise each label
                        // maps to its character and UInt32 value for SnmpBitMaskConstraints.
                        if (isEnum)
                            ret = new SnmpEnumConstraints(hints.ToDictionary(x => x.Item2, x => (int)x.Item1));
                        else
                            ret = new SnmpBitMaskConstraints(hints.ToDictionary(x => x.Item2, x => new Tuple<char, UInt32>(x.Item3, x.Item1)));
                    }
                    break;
                }
            return ret;
        }
    }
}
