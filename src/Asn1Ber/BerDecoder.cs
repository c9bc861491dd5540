/*
 * Reads BER tag-length-value headers one byte at a time, turns them into BerElement nodes, and
 * builds those nodes into a tree. Decode consumes one header. For a primitive tag it also reads
 * the content bytes; for a constructed tag (bit 0x20) it reads only the header, so that element's
 * children arrive as the following Decode results. DecodeAll keeps a stack of open containers and
 * attaches each new element to the innermost one. totalRead keeps counting across calls, so every
 * PayloadPos is an offset from the first byte this instance read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Asn1Ber
{
    // This class decodes BER encoded data, returning BerElements which represent tags in the data
    class BerDecoder
    {
        /// <summary>
        /// States of the header parser: the first tag byte, further tag-number bytes, the first
        /// length byte and further length bytes; reaching Payload ends the header loop.
        /// </summary>
        enum DecodeState
        {
            TagFirst,
            TagSub,
            LengthFirst,
            LengthSub,
            Payload
        };

        // Constructor
        public BerDecoder()
        {
            totalRead = 0;
            lastLength = 0;
            lastPosition = 0;
            lastDecodedLength = 0;
        }

        // Decode all the data in the stream into a tree structure - return the top element
        public BerElement DecodeAll(Stream reader)
        {
            BerElement result = null;
            BerElement decoded;
            // Each entry is an open constructed element with its declared content length. LINQ
            // First() on a Stack yields the most recently pushed entry, which is the innermost
            // container.
            Stack<StackVal> stack = new Stack<StackVal>();

            // Stops at the first null from Decode, which covers both end of stream and any
            // malformed or truncated element.
            while ((decoded = Decode(reader, 0)) != null)
            {
                // An end-of-contents marker (tag 0, length 0) closes the innermost open container,
                // which is how indefinite-length containers end; the marker itself is not added to
                // the tree.
                if ((decoded.Tag == BerTag.UniversalEoc) && lastDecodedLength == 0)
                {
                    if (stack.Count() > 0) stack.Pop();
                }
                else
                {
                    // The first element becomes the root. A later element that arrives while no
                    // container is open is not attached anywhere.
                    if (result == null)
                        result = decoded;
                    else if (stack.Count() != 0)
                    {
                        // After attaching, pop every container whose children now fill its
                        // declared length; the loop cascades, so one child can close several
                        // levels. Example: a sequence of length 6 holding 02 01 05 and 02 01 07
                        // reaches Length 3 after the first child and 6 after the second, and is
                        // then popped. Indefinite containers carry UInt32.MaxValue and close only
                        // on end-of-contents.
                        stack.First().elt.AddChild(decoded);
                        while (stack.Count() != 0 && stack.First().length != 0 && stack.First().elt.Length >= stack.First().length) stack.Pop();
                    }

                    // Only constructed elements with a non-zero length are pushed; a zero-length
                    // container stays a leaf and the next element goes to its parent.
                    if ((decoded.Tag & 0x20) != 0 && lastDecodedLength != 0) { stack.Push(new StackVal(decoded, lastDecodedLength)); }
                }
            }

            return result;
        }

        // This function decodes exactly the next binary element from the stream that you pass in
        // If the stream doesn't contain a whole element, then this will return a null element
        // If in error, then this will return a null element
        // If data is invalid, then this will return a null element
        public BerElement Decode(Stream reader, uint expectedTag)
        {
            BerElement result = null;
            int tempInt;
            UInt32 tempUint;

            UInt32 tag = 0;
            UInt32 tagSub = 0;
            UInt32 length = 0;
            UInt32 position = 0;
            UInt32 payloadPos = 0;

            DecodeState state = DecodeState.TagFirst;

            if (!reader.CanRead) { return null; }

            do
            {
                tempInt = reader.ReadByte();
                if (tempInt < 0) { return null; }

                // lastPosition records the offset of the byte just read before totalRead advances,
                // so once the header ends totalRead equals the offset of the first content byte.
                lastPosition = totalRead++;
                tempUint = (UInt32)tempInt;

                switch (state)
                {
                    case DecodeState.TagFirst:
                        {
                            tag = tempUint;
                            // Low five bits all set mark the high-tag-number form: the number
                            // follows in 7-bit groups, with the high bit set on every group but
                            // the last.
                            if ((tag & 0x1F) == 0x1F) { state = DecodeState.TagSub; tagSub = 0; }
                            else { state = DecodeState.LengthFirst; }
                        }
                        break;

                    case DecodeState.TagSub:
                        {
                            tagSub <<= 7;
                            tagSub |= tempUint & 0x7FU;
                            if ((tempUint & 0x80) == 0)
                            {
                                // The accumulated number is stored above the first tag byte, so
                                // 0x9F followed by 81 48 gives 0x9F | (200 << 8).
                                tag = tag | (tagSub << 8);
                                state = DecodeState.LengthFirst;
                            }
                        }
                        break;

                    case DecodeState.LengthFirst:
                        {
                            if ((tempUint & 0x80) != 0)
                            {
                                length = tempUint & 0x7F;
                                position = 0;
                                state = DecodeState.LengthSub;
                                // A count of zero (byte 0x80) is the indefinite form: the length
                                // becomes UInt32.MaxValue and the content starts right away.
                                if (length == 0)
                                {
                                    position = UInt32.MaxValue;
                                    state = DecodeState.Payload;
                                    payloadPos = totalRead;
                                }
                            }
                            else
                            {
                                position = tempUint;
                                state = DecodeState.Payload;
                                payloadPos = totalRead;
                            }
                        }
                        break;

                    case DecodeState.LengthSub:
                        {
                            position <<= 8;
                            position |= tempUint;
                            length--;
                            if (length == 0) { state = DecodeState.Payload; payloadPos = totalRead; }
                        }
                        break;

                    case DecodeState.Payload:
                        break;
                }

            } while (state != DecodeState.Payload);


            // A mismatch returns null after the header bytes have already been consumed from the
            // stream.
            if (expectedTag != 0)
            {
                if (expectedTag != tag) return null;
            }

            if ((tag & 0x20) != 0)
            {
                result = new BerElement(tag);
            }
            else
            {
                // Primitive content longer than 0xFFFE bytes is refused, and so is the indefinite
                // marker.
                if (position > 0xFFFE) return null;

                byte[] data = null;
                if (position > 0)
                {
                    data = new byte[position];
                    tempInt = reader.Read(data, 0, (int)position);
                    if (tempInt > 0) totalRead += (UInt32)tempInt;
                    if (tempInt != (int)position) return null;
                }
                result = new BerElement(tag);
                result.RawData = data;
            }

            result.PayloadPos = payloadPos;
            lastDecodedLength = position;

            lastLength = totalRead - lastPosition;
            return result;
        }

        struct StackVal
        {
            public StackVal(BerElement elt_, uint length_) { elt = elt_; length = length_; }
            public BerElement elt;
            public uint length;
        }

        uint totalRead;
        uint lastPosition;
        uint lastLength;
        uint lastDecodedLength;
    }
}
