/*
 * Builds, parses and serializes tag-length-value records, packing a tag of up to four bytes into
 * one unsigned integer and keeping the value as raw bytes. The static factories turn hex text,
 * ASCII text, big-endian integers or packed decimal into a record, and all of them go through
 * tlvWithData. decodeTags walks a byte buffer into a flat array of records, and encodeTag and
 * encodeTags write records back to bytes. decodeTagsFromXML produces the same wire bytes from an
 * XML tree of tag elements, where a parent element wraps the encodings of its children. The find
 * helpers look up records by tag and return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Sybedor
{
    public class TLV
    {
        /// <summary>
        /// Tag bytes packed big-endian with leading zero bytes dropped, so the bytes DF 81 2A are
        /// held as 0xDF812A. The encoders only ever write the low four bytes.
        /// </summary>
        public ulong tag;
        /// <summary>
        /// May be null when the record comes from the default constructor or from
        /// tlvWithData(null). encodeTag writes length 0 in that case.
        /// </summary>
        public byte[] data;

        public TLV()
        {
        }

        /// <summary>
        /// Keeps the caller's array reference as given, whereas tlvWithData stores a clone.
        /// </summary>
        public TLV(ulong tag, byte[] data)
        {
            this.tag = tag;
            this.data = data;
        }

        public ulong IntValue
        {
            // Reads data as a big-endian unsigned number, so bytes 01 2C give 0x012C = 300. Only
            // the last eight bytes survive the shifts, and an empty array gives 0.
            get
            {
                ulong res = 0;
                foreach (byte b in data)
                {
                    res <<= 8;
                    res |= b;
                }
                return res;
            }
        }

        public string StringValue
        {
            get { return Encoding.ASCII.GetString(data); }
        }

        public string StringValueWithEncoding(int encoding)
        {
            return Encoding.GetEncoding(encoding).GetString(data);
        }

        public string StringValueWithEncoding(Encoding encoding)
        {
            return encoding.GetString(data);
        }

        public bool IsConstructed
        {
            // Tests the constructed bit 0x20 of the first tag byte, which is taken to be the
            // highest non-zero byte of the packed tag. For 0xE1 the byte E1 has the bit set, so
            // the result is true. For 0x9F21 the byte 9F lacks it, so the result is false.
            get
            {
                if ((tag & 0xFF000000) != 0)
                    return (tag & 0x20000000) != 0;
                if ((tag & 0x00FF0000) != 0)
                    return (tag & 0x00200000) != 0;
                if ((tag & 0x0000FF00) != 0)
                    return (tag & 0x00002000) != 0;

                return (tag & 0x00000020) != 0;
            }
        }

        public string HexStringValue
        {
            get
            {
                return decodeHexString(data);
            }
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte with no separators, so {0x0A, 0xFF} gives
        /// "0AFF". A null array gives an empty string.
        /// </summary>
        private string decodeHexString(byte[] value)
        {
            if (value == null)
                return "";

            string hexChars = "0123456789ABCDEF";

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < value.Length; i++)
            {
                sb.Append(hexChars[(value[i] & 0xFF) >> 4]);
                sb.Append(hexChars[value[i] & 0x0F]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints the tag in uppercase hex followed by the value. The listed tags show their value
        /// as ASCII text and every other tag shows hex digits, so tag 0x81 with bytes 00 64 prints
        /// "81: 0064".
        /// </summary>
        public override String ToString()
        {
            string str = "";
            if ((tag == 0xD1) || (tag == 0xD2) || (tag == 0xD3) || (tag == 0xD4) || (tag == 0x56) || (tag == 0xDF812A) || (tag == 0xDF812B))
                str = string.Format("{0:X}: {1}", tag, Encoding.ASCII.GetString(data));
            else
                str = string.Format("{0:X}: {1}", tag, decodeHexString(data));

            return str;
        }

        /// <summary>
        /// Every factory ends here. Cloning the array keeps later changes to the caller's buffer
        /// out of the record. A null input leaves data null.
        /// </summary>
        public static TLV tlvWithData(uint _tag, byte[] data)
        {
            TLV tlv = new TLV();
            tlv.tag = _tag;

            if (data != null)
                tlv.data = (byte[])data.Clone();

            return tlv;
        }

        /// <summary>
        /// Pairs hex digits into bytes after trimming and lowercasing the text. Any non-hex
        /// character discards a half-built byte and restarts the pairing. So "0a 1b" gives 0A 1B,
        /// "a1b" gives A1 and drops the lone trailing b, and "0x12" gives 12 because the x resets
        /// after the 0.
        /// </summary>
        public static byte[] stringToHex(string str)
        {
            str = str.Trim().ToLower();
            List<byte> bytes = new List<byte>();
            int n = 0;
            byte value = 0;
            for (int i = 0; i < str.Length; i++)
            {
                value <<= 4;
                char ch = str[i];
                if ((ch < '0') || ((ch > '9') && (ch < 'a')) || (ch > 'f'))
                {
                    value = 0;
                    n = 0;
                    continue;
                }

                if ((ch >= '0') && (ch <= '9'))
                {
                    value |= (byte)(ch - '0');
                }
                else
                {
                    value |= (byte)(ch - 'a' + 10);
                }

                // Because n goes back to 0 after every completed pair, value never holds more than
                // two nibbles.
                n++;
                if (n == 2)
                {
                    bytes.Add(value);
                    value = 0;
                    n = 0;
                }
            }
            return bytes.ToArray();
        }

        public static TLV tlvWithHexString(uint _tag, string value)
        {
            byte[] data = stringToHex(value);
            return tlvWithData(_tag, data);
        }

        public static TLV tlvWithString(uint _tag, string value)
        {
            byte[] data = Encoding.ASCII.GetBytes(value);
            return tlvWithData(_tag, data);
        }

        /// <summary>
        /// Writes the low nBytes bytes of value big-endian, the reverse of IntValue. Value 300 with
        /// nBytes 3 gives 00 01 2C, and any higher bytes that do not fit are dropped.
        /// </summary>
        public static TLV tlvWithInt(uint _tag, ulong value, int nBytes)
        {
            byte[] data = new byte[nBytes];
            for (int i = 0; i < nBytes; i++)
            {
                data[nBytes - 1 - i] = (byte)value;
                value >>= 8;
            }
            return tlvWithData(_tag, data);
        }

        /// <summary>
        /// The int is converted to ulong first, so -1 with nBytes 2 gives FF FF.
        /// </summary>
        public static TLV tlvWithInt(uint _tag, int value, int nBytes)
        {
            return tlvWithInt(_tag, (ulong)value, nBytes);
        }

        /// <summary>
        /// Packs two decimal digits per byte, with the lowest digits in the last byte and the
        /// higher digit of each pair in the upper nibble. 12345 with nBytes 4 gives 00 01 23 45.
        /// Digits beyond 2 × nBytes are lost, so 12345 with nBytes 2 gives 23 45.
        /// </summary>
        private static byte[] encodeToBCD(ulong value, int nBytes)
        {
            byte[] data = new byte[nBytes];

            for (int i = 0; i < nBytes; i++)
            {
                data[nBytes - 1 - i] = (byte)(value % 10);
                value /= 10;
                data[nBytes - 1 - i] |= (byte)((value % 10) << 4);
                value /= 10;
            }
            return data;
        }

        public static TLV tlvWithBCD(uint _tag, string value, int nBytes)
        {
            // A null or empty string yields a record with null data. Any other text must parse as
            // an unsigned integer, or UInt64.Parse throws.
            if (String.IsNullOrEmpty(value))
                return tlvWithData(_tag, null);

            return tlvWithData(_tag, encodeToBCD(UInt64.Parse(value), nBytes));
        }

        public static TLV tlvWithBCD(uint _tag, ulong value, int nBytes)
        {
            return tlvWithData(_tag, encodeToBCD(value, nBytes));
        }

        public static TLV tlvWithBCD(uint _tag, int value, int nBytes)
        {
            return tlvWithData(_tag, encodeToBCD((ulong)value, nBytes));
        }

        /// <summary>
        /// Scans linearly and keeps the input order. It returns null instead of an empty array when
        /// nothing matches, and findFirstTag and findLastTag test for exactly that.
        /// </summary>
        public static TLV[] findTag(uint _tag, TLV[] tags)
        {
            List<TLV> matches = new List<TLV>();

            foreach (TLV tlv in tags)
            {
                if (tlv.tag == _tag)
                    matches.Add(tlv);
            }

            if (matches.Count > 0)
                return matches.ToArray();

            return null;
        }

        public static TLV findFirstTag(uint _tag, TLV[] tags)
        {
            TLV[] matches = findTag(_tag, tags);

            if (matches != null)
                return matches[0];

            return null;
        }

        /// <summary>
        /// When a tag repeats, the later occurrence wins. Every getter in Transaction uses this
        /// method.
        /// </summary>
        public static TLV findLastTag(uint _tag, TLV[] tags)
        {
            TLV[] matches = findTag(_tag, tags);

            if (matches != null)
                return matches[matches.Length - 1];

            return null;
        }

        public static TLV[] decodeTags(byte[] data)
        {
            // Null or empty input returns null, and so does any parse failure in the overload
            // below.
            if ((data == null) || (data.Length == 0))
                return null;
            return decodeTags(data, 0, data.Length);
        }

        /// <summary>
        /// Reads records back to back starting at offset until the index reaches length, which the
        /// loop treats as an absolute position in data. Nested records are not descended into, so a
        /// constructed record's children stay inside its data bytes.
        /// </summary>
        public static TLV[] decodeTags(byte[] data, int offset, int length)
        {
            if ((data == null) || (data.Length == 0))
                return null;

            try
            {
                List<TLV> tags = new List<TLV>();

                int i = offset;

                while (i < length)
                {
                    byte b = data[i++];
                    // Zero bytes between records are skipped as padding.
                    if (b == 0)
                        continue;

                    TLV tlv = new TLV();
                    tlv.tag = b;
                    // A first byte whose low five bits are all set, or the byte 0xCF, starts a
                    // multi-byte tag. Each following byte with its top bit set pulls in one more
                    // byte, up to four tag bytes in all. DF 81 2A becomes 0xDF812A, while DF DC
                    // stops at two bytes even though DC has the top bit set.
                    if (((tlv.tag & 0x1F) == 0x1F) || (tlv.tag == 0xCF))
                    {
                        tlv.tag <<= 8;
                        tlv.tag |= data[i++];

                        if ((tlv.tag != 0xDFDC) && ((data[i - 1] & 0x80) > 0))
                        {
                            tlv.tag <<= 8;
                            tlv.tag |= data[i++];
                            if ((data[i - 1] & 0x80) > 0)
                            {
                                tlv.tag <<= 8;
                                tlv.tag |= data[i++];
                            }
                        }
                    }
                    else if ((tlv.tag == 0xE0) && (data[i] == 0x30))
                    {
                        tlv.tag = 0xE3;
                        i++;
                    }

                    int tlvLength = 0;
                    // A byte below 0x80 is the length itself. Otherwise its low seven bits give
                    // how many big-endian length bytes follow, so 82 01 2C means 300.
                    if ((data[i] & 0x80) != 0)
                    {
                        int nlb = (data[i++] & 0x7F);
                        for (int j = 0; j < nlb; j++)
                        {
                            tlvLength <<= 8;
                            tlvLength |= data[i];
                            i++;
                        }
                    }
                    else
                        tlvLength = (data[i++] & 0x7F);

                    // A single record claiming more than 4096 bytes makes the whole decode return
                    // null, discarding any records already read.
                    if (tlvLength > 4096)
                        return null;

                    tlv.data = new byte[tlvLength];

                    // If a length runs past the end of the buffer, the copy or an index throws.
                    // The catch below swallows the exception and the method returns null.
                    Array.Copy(data, i, tlv.data, 0, tlvLength);

                    tags.Add(tlv);

                    i += tlvLength;
                }

                return tags.ToArray();
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Splits a tag the same way encodeTag does but writes no length or value, so 0x9F21 gives
        /// 9F 21.
        /// </summary>
        public static byte[] getTagBytes(ulong tag)
        {
            List<byte> bytes = new List<byte>();
            if ((tag & 0xFF000000) != 0)
                bytes.Add((byte)(tag >> 24));

            if ((tag & 0x00FF0000) != 0)
                bytes.Add((byte)(tag >> 16));

            if ((tag & 0x0000FF00) != 0)
                bytes.Add((byte)(tag >> 8));

            bytes.Add((byte)tag);

            return bytes.ToArray();
        }

        /// <summary>
        /// Writes the tag bytes, then the length, then the value. Tag 0xC8 is overwritten as 0xE012
        /// on the passed record itself, so the caller's object keeps 0xE012 afterwards.
        /// </summary>
        public static byte[] encodeTag(TLV tag)
        {
            List<byte> data = new List<byte>();
            if (tag.tag == 0xC8)
                tag.tag = 0xE012;

            if ((tag.tag & 0xFF000000) != 0)
                data.Add((byte)(tag.tag >> 24));

            if ((tag.tag & 0x00FF0000) != 0)
                data.Add((byte)(tag.tag >> 16));

            if ((tag.tag & 0x0000FF00) != 0)
                data.Add((byte)(tag.tag >> 8));

            data.Add((byte)(tag.tag));

            int tagLength = (tag.data != null) ? (tag.data.Length) : 0;

            // Lengths over 127 use the long form 82 hh ll, so 300 gives 82 01 2C. Shorter lengths
            // take a single byte.
            if (tagLength > 127)
            {
                data.Add(0x82);
                data.Add((byte)(tagLength >> 8));
            }
            data.Add((byte)tagLength);

            if (tagLength > 0)
                data.AddRange(tag.data);

            return data.ToArray();
        }

        /// <summary>
        /// Concatenates the encodings in array order and skips null entries. The 0xC8 rewrite in
        /// encodeTag applies to each record.
        /// </summary>
        public static byte[] encodeTags(TLV[] tags)
        {
            List<byte> data = new List<byte>();

            foreach (TLV tag in tags)
            {
                if (tag == null)
                    continue;

                var tlvTag = encodeTag(tag);
                data.AddRange(tlvTag);
            }

            return data.ToArray();
        }

        /// <summary>
        /// Emits only the tag bytes of each record back to back, so 0x9F21 and 0x81 give 9F 21 81.
        /// </summary>
        public static byte[] makeTagList(TLV[] tags)
        {
            List<byte> data = new List<byte>();

            foreach (TLV tlv in tags)
            {
                if ((tlv.tag & 0xFF000000) != 0)
                    data.Add((byte)(tlv.tag >> 24));

                if ((tlv.tag & 0x00FF0000) != 0)
                    data.Add((byte)(tlv.tag >> 16));

                if ((tlv.tag & 0x0000FF00) != 0)
                    data.Add((byte)(tlv.tag >> 8));

                data.Add((byte)(tlv.tag));
            }

            return data.ToArray();
        }

        public static byte[] makeTagList(ulong[] tags)
        {
            List<byte> data = new List<byte>();

            foreach (ulong tlv in tags)
            {
                if ((tlv & 0xFF000000) != 0)
                    data.Add((byte)(tlv >> 24));

                if ((tlv & 0x00FF0000) != 0)
                    data.Add((byte)(tlv >> 16));

                if ((tlv & 0x0000FF00) != 0)
                    data.Add((byte)(tlv >> 8));

                data.Add((byte)(tlv));
            }

            return data.ToArray();
        }
        /// <summary>
        /// A node counts as a parent only when a direct child node is named tag, compared
        /// case-insensitively. Text content alone does not count.
        /// </summary>
        private static bool hasChildren(XmlNode node)
        {
            foreach (var child in node.ChildNodes)
            {
                if (((XmlNode)child).Name.Equals("tag", StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Encodes one tag element recursively. With tag children, their encodings are concatenated
        /// and become the value of this element's record. Without them, the element's text is the
        /// value. In both cases the id attribute is parsed as hex.
        /// </summary>
        private static byte[] decodeXMLNode(XmlNode node)
        {
            List<byte> tlv = new List<byte>();

            if (hasChildren(node))
            {
                List<byte> childData = new List<byte>();

                foreach (var child in node.ChildNodes)
				{
                    if (!(child is XmlNode childNode))
					{
                        continue;
					}

                    if (childNode.Name.Equals("tag", StringComparison.InvariantCultureIgnoreCase))
                        childData.AddRange(decodeXMLNode(childNode));
                }

                TLV tag = new TLV();
                tag.tag = Convert.ToUInt64(node.Attributes["id"].Value, 16);
                tag.data = childData.ToArray();

                tlv.AddRange(encodeTag(tag));
            }
            else
            {
                TLV tag = new TLV();
                tag.tag = Convert.ToUInt64(node.Attributes["id"].Value, 16);

                // With no type attribute the text is read as hex digits, and "string" means ASCII
                // bytes. Any other type leaves data null, so the record is written with length 0.
                string tagType = "hex";
                if (node.Attributes["type"] != null)
                    tagType = node.Attributes["type"].Value.ToLower();

                if (tagType.Equals("hex"))
                    tag.data = stringToHex(node.InnerText);

                if (tagType.Equals("string"))
                    tag.data = Encoding.ASCII.GetBytes(node.InnerText);

                tlv.AddRange(encodeTag(tag));
            }

            return tlv.ToArray();
        }

        /// <summary>
        /// Loads the file at the given path and encodes each top-level tag element under the root
        /// in document order, ignoring other nodes. decodeTags can split the resulting bytes back
        /// into records.
        /// </summary>
        public static byte[] decodeTagsFromXML(string xmlfile)
        {
            List<byte> data = new List<byte>();

            XmlDocument doc = new XmlDocument();
            doc.Load(xmlfile);

            foreach (var child in doc.DocumentElement.ChildNodes)
            {
                if (!(child is XmlNode childNode))
                {
                    continue;
                }

                if (childNode.Name.Equals("tag", StringComparison.InvariantCultureIgnoreCase))
                    data.AddRange(decodeXMLNode(childNode));
            }

            return data.ToArray();
        }


    }
}
