/*
 * Packs decimal digits into BCD, two per byte, after left-padding with zeros or keeping only the
 * first numBytes*2 digits. For example, "123" with 2 gives 01 23.
 */
namespace Sybedor
{
	public static class SharedExtension
	{
		public static byte[] ToBCD(this string data, int numBytes)
		{
			data = data.PadLeft(numBytes * 2, '0');
			if (data.Length > numBytes * 2)
				data = data.Substring(0, numBytes * 2);
			byte[] bcd = new byte[numBytes];
			for (int i = 0; i < numBytes; ++i)
            {
                bcd[i] = (byte)((data[i * 2] - '0') << 4);
                bcd[i] |= (byte)((data[i * 2 + 1] - '0') & 0xF);
            }
			return bcd;
		}
	}
}
