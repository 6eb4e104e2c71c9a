/*
 * Parses a BER/DER byte array into a tree of nodes and renders it as an indented text dump. Decode
 * reads one element's tag and length with System.Formats.Asn1, keeps both the whole encoding and
 * the content octets, and recurses into a constructed node's content until it is used up. Value
 * turns a primitive node's content into a typed value chosen by its universal tag number. Dump
 * walks the tree depth first and adds a friendly name to OIDs when Oids.MapOid knows one.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Numerics;
using System.Text;

namespace pelvilia.cylarex.pkilib.cert
{
    /// <summary>A BER/DER node and its children.</summary>
    public class AsnObject
    {
        const AsnEncodingRules Rules = AsnEncodingRules.BER;
        /// <summary>
        /// Indexed by universal tag number, so index 6 is OBJECT IDENTIFIER and 16 is SEQUENCE;
        /// empty entries are tags that get no name here.
        /// </summary>
        static readonly string[] Names = ",BOOLEAN,INTEGER,BIT STRING,OCTET STRING,NULL,OBJECT IDENTIFIER,,,,ENUMERATED,,UTF8String,,,,SEQUENCE,SET,NumericString,PrintableString,T61String,,IA5String,UTCTime,GeneralizedTime,,VisibleString,,,,BMPString".Split(',');

        public TagClass Class { get; private set; }
        public int TagNumber { get; private set; }
        public bool Constructed { get; private set; }
        /// <summary>The tag's name: SEQUENCE, INTEGER, [0], ...</summary>
        public string TagName
        {
            get
            {
                if (Class == TagClass.ContextSpecific)
                    return $"[{TagNumber}]";
                // Universal tags past 30 or with an empty entry, such as 7, fall through to the
                // generic form, e.g. "[Universal 7]"; application and private tags land there too.
                if (Class == TagClass.Universal && TagNumber < Names.Length && Names[TagNumber] != "")
                    return Names[TagNumber];
                return $"[{Class} {TagNumber}]";
            }
        }
        /// <summary>The node's content octets (without tag and length).</summary>
        public byte[] Content { get; private set; }
        public List<AsnObject> Children { get; } = new List<AsnObject>();
        /// <summary>The node's whole encoding.</summary>
        public byte[] Data { get; protected set; }
        public int Length
        {
            get
            {
                // Data is null until Decode or a subclass sets it, and then the length reads as 0.
                if (Data == null)
                    return 0;
                return Data.Length;
            }
        }

        /// <summary>
        /// A primitive node's value: OIDs dotted, integers as BigInteger, times as UTC DateTime,
        /// strings as text, other content as hex (as text when printable and not universal).
        /// </summary>
        public object Value
        {
            get
            {
                if (Constructed)
                    return null;
                try
                {
                    // Non-universal tags map to -1 and match no case, so a context tag [2] is not
                    // read as an INTEGER.
                    switch (Class == TagClass.Universal ? TagNumber : -1)
                    {
                        case 1:
                            // True when any content byte is nonzero; empty content reads as false.
                            return Content.Any(b => b != 0);
                        case 2:
                        case 10:
                            // Signed big-endian two's complement: content FF 7F gives -129.
                            return new BigInteger(Content, false, true);
                        case 5:
                            return "";
                        case 6:
                            // OIDs, times and strings are read from Data, because AsnDecoder
                            // expects the tag and length in front of the content.
                            return AsnDecoder.ReadObjectIdentifier(Data, Rules, out _);
                        case 23:
                            return AsnDecoder.ReadUtcTime(Data, Rules, out _).UtcDateTime;
                        case 24:
                            return AsnDecoder.ReadGeneralizedTime(Data, Rules, out _).UtcDateTime;
                        case 12:
                        case 18:
                        case 19:
                        case 20:
                        case 22:
                        case 26:
                        case 30:
                            // A universal tag not listed here, such as BIT STRING or OCTET STRING,
                            // falls through to hex.
                            return AsnDecoder.ReadCharacterString(Data, Rules, (UniversalTagNumber)TagNumber, out _);
                    }
                }
                catch (AsnContentException)
                {
                    // Content that does not decode as its tag says is shown as hex below.
                }
                // Universal content always prints as hex; other content prints as ASCII when every
                // byte is in 32..126, so a [2] holding 61 62 shows "ab". Empty content gives ""
                // either way.
                return Class != TagClass.Universal && Content.All(b => b >= 32 && b < 127) ? Encoding.ASCII.GetString(Content) : Convert.ToHexString(Content);
            }
        }

        /// <summary>Parses the first BER/DER element in data.</summary>
        public static AsnObject Decode(byte[] data) => Decode(data, out _);

        static AsnObject Decode(ReadOnlyMemory<byte> src, out int used)
        {
            // Decoded on its own because ReadEncodedValue returns only offsets and lengths, not
            // the tag.
            var tag = Asn1Tag.Decode(src.Span, out _);
            // off and len locate the content inside src; used is the whole element's size, which
            // the caller uses to advance past it.
            AsnDecoder.ReadEncodedValue(src.Span, Rules, out int off, out int len, out used);
            var o = new AsnObject
            {
                Class = tag.TagClass,
                TagNumber = tag.TagValue,
                Constructed = tag.IsConstructed,
                Data = src.Slice(0, used).ToArray(),
                Content = src.Slice(off, len).ToArray()
            };
            if (o.Constructed)
            {
                var rest = src.Slice(off, len);
                // Children are encoded back to back in the content; each call reports its size so
                // the next child starts right after it.
                while (!rest.IsEmpty)
                {
                    int n;
                    o.Children.Add(Decode(rest, out n));
                    rest = rest.Slice(n);
                }
            }
            return o;
        }

        /// <summary>An indented dump: one line per node with its tag name and value.</summary>
        public string ToReadableString()
        {
            var sb = new StringBuilder();
            Dump(sb, 0);
            return sb.ToString();
        }

        void Dump(StringBuilder sb, int depth)
        {
            object v = Value;
            // Only universal OBJECT IDENTIFIER nodes are mapped, and the name is added only when
            // it differs from the dotted text.
            if (v is string s && Class == TagClass.Universal && TagNumber == 6)
            {
                var mapped = Oids.MapOid(s);
                if (mapped.FriendlyName != s)
                    v = $"{s} ({mapped.FriendlyName})";
            }
            string text;
            if (v is DateTime d)
                text = " " + d.ToString("u");
            else if (v == null)
                text = "";
            else
                text = " " + v;
            // Two spaces of indent per level, then the tag name; constructed nodes have a null
            // Value and so show only the tag.
            sb.Append(' ', depth * 2).Append(TagName).AppendLine(text);
            foreach (var c in Children)
                c.Dump(sb, depth + 1);
        }
    }
}
