/*
 * Tests the Utils helpers and extension methods: slicing, searching, comparing and reversing
 * arrays; hex text in both directions; serial formatting; BCD packing; and the name and address
 * strings of a discovered BLE device.
 */
using Sybedor;
using Xunit;

public class UtilsTests
{
    [Fact]
    public void ArrayHelpers()
    {
        byte[] data = { 1, 2, 3, 4 };
        // SubArray takes a start index and a count.
        Assert.Equal(new byte[] { 2, 3 }, data.SubArray(1, 2));
        Assert.Equal(2, data.IndexOf((byte)3));
        Assert.False(new ulong[] { 0xDF2A }.Contains(0xDF2BUL));
        Assert.Equal(-1, new string[] { null, "a" }.IndexOf(null));
        // Swap returns the bytes reversed and leaves data unchanged, which the next comparison
        // depends on.
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, Utils.Swap(data));
        Assert.True(Utils.ArraysEqual(data, 1, new byte[] { 9, 2, 3 }, 1, 2));
        // A range that runs past the end of either array compares unequal.
        Assert.False(Utils.ArraysEqual(data, 3, new byte[] { 4 }, 0, 2));
        Assert.True(Utils.ArraysEqual(null, null));
        Assert.False(Utils.ArraysEqual(data, new byte[] { 1, 2, 3 }));
        Assert.True("0123".IsNumeric());
        Assert.False("12a".IsNumeric());
    }

    [Fact]
    public void HexTextBothWays()
    {
        byte[] data = { 0x0A, 0x1B, 0xFF };
        Assert.Equal("0A1BFF", Utils.HexToString(data));
        Assert.Equal("0x1B 0xFF", data.ToHexString(1, 2, " ", "0x"));
        Assert.Equal("1BFF", data.ToHexString(1));
        // splitBytes inserts Environment.NewLine after every two bytes.
        Assert.Equal("0A1B" + Environment.NewLine + "FF", Utils.HexToString(data, splitBytes: 2));
        Assert.Equal("", Utils.HexToString(null));
        // Lower-case digits work, and colons and spaces are ignored.
        Assert.Equal(data, Utils.StringToHex("0a:1B ff"));
        // An odd number of digits throws a plain Exception.
        Assert.Throws<Exception>(() => Utils.StringToHex("0A1"));
        // "A B" makes the single byte 0xAB, quoted text becomes its character bytes, and ';' ends
        // the input, so 02 is ignored.
        Assert.Equal(new byte[] { 0xAB, (byte)'h', (byte)'i', 0x01 }, Utils.StringToHexMom("A B \"hi\" 01 ; 02"));
    }

    [Fact]
    public void SerialsFollowTheirFormat()
    {
        // The dashes are dropped, YY is the last two year digits, MM is padded to 05, and XXXX
        // pads 42 to 0042.
        Assert.Equal("24050042", Utils.GenerateSerial("YY-MM-XXXX", 42, 2024, 5, false));
        // The counter 12340042 is cut to its last four digits, 0042.
        Assert.Equal("202405-0042-", Utils.GenerateSerial("YYYY-MM-XXXX", 12340042, 2024, 5, true));
        Assert.Null(Utils.GenerateSerial(null, 1, 2024, 5, false));
    }

    [Fact]
    public void ToBcdPadsAndCuts()
    {
        // Short input is padded with leading zeros: "1234" in three bytes is 00 12 34.
        Assert.Equal(new byte[] { 0x00, 0x12, 0x34 }, "1234".ToBCD(3));
        // Long input keeps the leading digits, so the trailing 5 is dropped.
        Assert.Equal(new byte[] { 0x12, 0x34 }, "12345".ToBCD(2));
    }

    [Fact]
    public void BleDeviceComNames()
    {
        var device = new BLEDiscoveredDevice { Name = "P0000000042", Address = 0x1A2B };
        Assert.Equal("BLN:P0000000042", device.COMName);
        // The address is upper-case hex padded to at least eight digits, and a 48-bit address
        // shows all twelve.
        Assert.Equal("BLA:00001A2B", device.COMAddress);
        device.Address = 0xAABBCCDDEEFF;
        Assert.Equal("BLA:AABBCCDDEEFF", device.COMAddress);
        Assert.Equal("BLN:", new BLEDiscoveredDevice().COMName);
    }
}
