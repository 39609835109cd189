/*
 * Tests the TLV record type, checking that records built with the typed factory helpers survive
 * encodeTags and decodeTags and read back through the typed value views and the tag lookups. The
 * tests also pin the wire bytes for three-byte tags, long lengths and bare tag lists. They cover
 * skipping zero padding, starting at an offset, getting null back for bad input, and turning an
 * XML file into bytes that decodeTags parses.
 */
using Sybedor;
using Xunit;

public class TlvTests
{
    [Fact]
    public void WhatIsEncodedDecodesBack()
    {
        // These records cover one-, two- and three-byte tags and a 300-byte value whose length
        // needs more than one length byte.
        var tags = new[]
        {
            TLV.tlvWithInt(0x81, 300, 4),
            TLV.tlvWithString(0x9F1C, "TID00042"),
            TLV.tlvWithBCD(0x9A, "240307", 3),
            TLV.tlvWithHexString(0xDF8004, "01 02"),
            TLV.tlvWithData(0xDFC101, new byte[300]),
        };
        byte[] encoded = TLV.encodeTags(tags);
        TLV[] decoded = TLV.decodeTags(encoded);

        // Decoding keeps the records in the order they were encoded.
        Assert.Equal(tags.Select(t => t.tag), decoded.Select(t => t.tag));
        Assert.Equal(300UL, TLV.findFirstTag(0x81, decoded).IntValue);
        Assert.Equal("TID00042", TLV.findLastTag(0x9F1C, decoded).StringValue);
        // The BCD value is stored as the three bytes 0x24 0x03 0x07, and HexStringValue prints
        // them back as the original digits.
        Assert.Equal("240307", TLV.findLastTag(0x9A, decoded).HexStringValue);
        // The space in "01 02" is not part of the value: it becomes exactly the bytes 1 and 2.
        Assert.Equal(new byte[] { 1, 2 }, TLV.findLastTag(0xDF8004, decoded).data);
        Assert.Equal(300, TLV.findLastTag(0xDFC101, decoded).data.Length);
        // A three-byte tag is written whole, and a long length as 82 and two bytes.
        Assert.Equal(new byte[] { 0xDF, 0x80, 0x04, 0x02, 1, 2 }, TLV.encodeTag(tags[3]));
        // 300 is 0x012C, so the length is written as 0x82 0x01 0x2C; Take(6) compares only the tag
        // and length header.
        Assert.Equal(new byte[] { 0xDF, 0xC1, 0x01, 0x82, 0x01, 0x2C }, TLV.encodeTag(tags[4]).Take(6));
        // A tag list is just the tags back to back, each in its own byte count, with no lengths or
        // values.
        Assert.Equal(new byte[] { 0x81, 0x9F, 0x1C, 0xDF, 0x80, 0x04 }, TLV.makeTagList(new ulong[] { 0x81, 0x9F1C, 0xDF8004 }));
        // The TLV[] overload produces the same bytes as the ulong[] overload for the same tags.
        Assert.Equal(TLV.makeTagList(new ulong[] { 0x81, 0x9F1C }), TLV.makeTagList(tags.Take(2).ToArray()));
        Assert.Null(TLV.findTag(0x5F20, decoded));
    }

    [Fact]
    public void DecodingSkipsPaddingAndReadsFromAnOffset()
    {
        // Reading from index 1 skips 0xEE; each 0x00 byte before a tag is padding, and 9F41 has
        // the two-byte value 01 23, which reads as 0x123.
        byte[] data = { 0xEE, 0x00, 0x9F, 0x41, 0x02, 0x01, 0x23, 0x00, 0x5F, 0x20, 0x01, 0x41 };
        TLV[] decoded = TLV.decodeTags(data, 1, data.Length);

        Assert.Equal(new ulong[] { 0x9F41, 0x5F20 }, decoded.Select(t => t.tag));
        Assert.Equal(0x123UL, decoded[0].IntValue);
        // Tag 0xE1 has bit 0x20 set in its first byte, while 0x5F20 does not.
        Assert.True(TLV.tlvWithData(0xE1, null).IsConstructed);
        Assert.False(decoded[1].IsConstructed);
    }

    [Fact]
    public void ATruncatedOrEmptyBufferDecodesToNull()
    {
        byte[] encoded = TLV.encodeTags(new[] { TLV.tlvWithString(0x5F20, "IVAN IVANOV") });

        // Dropping three bytes leaves a declared length longer than the bytes that remain.
        Assert.Null(TLV.decodeTags(encoded.Take(encoded.Length - 3).ToArray()));
        Assert.Null(TLV.decodeTags(new byte[0]));
        Assert.Null(TLV.decodeTags(null));
        // A record longer than 4096 bytes rejects the buffer.
        Assert.Null(TLV.decodeTags(TLV.encodeTag(TLV.tlvWithData(0xDF01, new byte[5000]))));
    }

    [Fact]
    public void AnXmlFileBecomesItsRecords()
    {
        // The XML file is read from a data folder beside the test binaries, and the method returns
        // encoded bytes, not records.
        byte[] data = TLV.decodeTagsFromXML(Path.Combine(AppContext.BaseDirectory, "data", "tags.xml"));
        TLV[] records = TLV.decodeTags(data);

        Assert.Equal(new ulong[] { 0x9F1C, 0x81, 0xE1 }, records.Select(t => t.tag));
        Assert.Equal("TID00042", records[0].StringValue);
        Assert.Equal(1234UL, records[1].IntValue);
        // Record 0xE1 is constructed, so its value is itself a TLV list that decodeTags parses the
        // same way.
        TLV[] inner = TLV.decodeTags(records[2].data);
        Assert.Equal("EUR", TLV.findLastTag(0xDF27, inner).StringValue);
        Assert.Equal("240307", TLV.findLastTag(0x9A, inner).HexStringValue);
    }
}
