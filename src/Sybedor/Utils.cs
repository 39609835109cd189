/*
 * Stand-alone helpers for arrays, hex text and serial numbers. Bytes are formatted as hex and
 * parsed back, either from plain hex or from a looser text form with quoted raw characters and
 * comments. Serial strings are built from a dash-separated pattern, and raw bytes are copied into
 * a struct. A module initializer registers extra code pages when the library loads. ToHexString
 * forwards to HexToString, and Contains relies on IndexOf.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Sybedor
{
    public static class Utils
    {
        /// <summary>
        /// Makes the code pages that Transaction, TLV and SybedorPay read and write (1251, 1252,
        /// 28592, 28594) available to Encoding.GetEncoding once the library is loaded.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            // Array.Copy throws if index plus length runs past the source.
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        public static int IndexOf<T>(this T[] data, T obj)
        {
            for (int i = 0; i < data.Length; ++i)
            {
                // Null entries are skipped, so searching for null returns -1 even when the array
                // holds a null.
                if (data[i] != null && data[i].Equals(obj))
                    return i;
            }
            return -1;
        }

        public static bool Contains<T>(this T[] data, T obj)
        {
            return data.IndexOf(obj) != -1;
        }

        public static bool IsNumeric(this string data)
        {
            // An empty string counts as numeric. char.IsDigit also accepts Unicode decimal digits
            // outside '0'-'9'.
            foreach (char c in data)
            {
                if (!char.IsDigit(c))
                    return false;
            }
            return true;
        }

		/// <summary>
		/// A null or empty input, or a length of zero, gives "". A negative length means the rest of
		/// the array from offset.
		/// </summary>
		public static string HexToString(byte[] data, int offset = 0, int length = -1, string byteDelimiter = null, string bytePrefix = null, int splitBytes = 0)
        {
            if (data == null)
                return "";
            if (length < 0)
                length = data.Length - offset;
            if (length == 0)
                return "";

            char[] hexDigits = { '0', '1', '2', '3', '4', '5', '6', '7',
                '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
            int resultLength = 2;
            if (!string.IsNullOrEmpty(byteDelimiter))
                resultLength += byteDelimiter.Length;
            if (!string.IsNullOrEmpty(bytePrefix))
                resultLength += bytePrefix.Length;
            StringBuilder builder = new StringBuilder(resultLength * length);

            for (int i = 0, j = 0; i < length; ++i, ++j)
            {
                // With splitBytes 4 and 10 bytes, newlines come before the 5th and 9th bytes,
                // giving lines of 4, 4 and 2 bytes.
                if (splitBytes != 0 && j == splitBytes)
                {
					builder.Append(Environment.NewLine);
                    j = 0;
                }
                if (!string.IsNullOrEmpty(bytePrefix))
                    builder.Append(bytePrefix);
                builder.Append(hexDigits[(data[offset + i] >> 4) & 0x0f]);
                builder.Append(hexDigits[data[offset + i] & 0x0f]);

                if ((i < length - 1) && !string.IsNullOrEmpty(byteDelimiter))
                    builder.Append(byteDelimiter);
            }
            return builder.ToString();
        }
        
        public static string ToHexString(this byte[] data, int offset = 0, int length = -1, string byteDelimiter = null, string bytePrefix = null, int splitBytes = 0)
        {
            return Utils.HexToString(data, offset, length, byteDelimiter, bytePrefix, splitBytes);
        }

        public static byte[] StringToHex(string str)
        {
            // Colons and spaces are stripped and letters lowered, so "0A:ff" and "0a ff" both give
            // {0x0A, 0xFF}. An odd number of digits throws.
            str = str.Replace(":", "");
            str = str.Replace(" ", "");
            str = str.ToLower();

            if ((str.Length & 1) > 0)
                throw new Exception("Invalid data");
            byte[] data = new byte[str.Length >> 1];
            for (int i = 0; i < data.Length; ++i)
            {
                char c = str[i << 1];
                // Each pair is read high nibble first. A character at or above 'a' is mapped as
                // a-f, anything else as 0-9.
                if (c >= 'a')
                    data[i] = (byte)(((c - 'a') + 10) << 4);
                else
                    data[i] = (byte)((c - '0') << 4);
                c = str[(i << 1) + 1];
                if (c >= 'a')
                    data[i] |= (byte)((c - 'a') + 10);
                else
                    data[i] |= (byte)(c - '0');
            }
            return data;
        }
        public static byte[] StringToHexMom(string str)
        {

            // Quoted text is copied as the low byte of each character, and ';' outside quotes ends
            // parsing. Hex digits in either case are paired into bytes, and all other characters
            // are ignored. For example, 01 "AB" 2; gives 01 41 42, because the lone 2 never
            // completes a byte.
            List<byte> result = new List<byte>();

            byte current = 0;
            int idCnt = 0;

            bool readRaw = false;

            for (int i = 0; i < str.Length; ++i)
            {
                char c = str[i];
                if(c == '"')
                {
                    readRaw = !readRaw;
                    continue;
                }
                if (readRaw)
                {
                    // Read raw characters
                    result.Add((byte)c); 
                    continue;
                }

                if(c == ';')
                {
                    // End of line comment
                    break;
                }

                if((c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F') || (c >= '0' && c <= '9'))
                {
                    current <<= 4;
                    if(c >= 'a' && c <= 'f')
                            current |= (byte)(c - 'a' + 10);
                    if (c >= 'A' && c <= 'F')
                        current |= (byte)(c - 'A' + 10);
                    if (c >= '0' && c <= '9')
                        current |= (byte)(c - '0');
                    idCnt++;

                    // idCnt is not reset by quotes, so a half byte left before a quoted run is
                    // completed by the next hex digit after it.
                    if(idCnt >= 2)
					{
                        result.Add(current);
                        current = 0;
                        idCnt = 0;
                    }
                }
            }
            return result.ToArray();
        }
        public static string GenerateSerial(string format, int serial, int year, int month, bool dashes)
        {
            try
            {
                // Rebuilds the pattern without its dashes. YY, YYYY and MM become the year and
                // month. A part that starts and ends with X becomes the serial, zero-padded to the
                // part's length or cut to its last digits. Any other part is copied as it is. For
                // example, "YY-MM-XXXX" with serial 42, year 99 and month 3 gives "99030042", or
                // "9903-0042-" with dashes.
                string[] fs = format.Split('-');
                if (fs.Length == 0)
                    return null;
                StringBuilder builder = new StringBuilder();
                foreach (string f in fs)
                {
                    if (f.Equals("YY"))
                        builder.Append((year % 100).ToString("D2"));
                    else if (f.Equals("YYYY"))
                        builder.Append(year.ToString("D4"));
                    else if (f.Equals("MM"))
                        builder.Append(month.ToString("D2"));
                    else if (f.StartsWith("X") && f.EndsWith("X"))
                    {
                        if (dashes == true)
                            builder.Append('-');
                        string s = serial.ToString();
                        if (s.Length > f.Length)
                            s = s.Substring(s.Length - f.Length);
                        for (int i = 0; i < f.Length - s.Length; i++)
                            builder.Append('0');
                        builder.Append(s);
                        if (dashes == true)
                            builder.Append('-');
                    }
                    else
                        builder.Append(f);
                }
                return builder.ToString();
            }
            catch { }
            return null;
        }

        public static bool ArraysEqual(byte[] ar1, int ar1offset, byte[] ar2, int ar2offset, int length)
        {
            // Two nulls compare equal and one null does not. A range running past either array's
            // end returns false instead of throwing.
            if (ar1 == null && ar2 == null) return true;
            if (ar1 == null && ar2 != null || ar1 != null && ar2 == null) return false;
            if (ar1.Length < (ar1offset + length) || ar2.Length < (ar2offset + length)) return false;
            for (int i = 0; i < length; i++)
                if (ar1[ar1offset + i] != ar2[ar2offset + i])
                    return false;
            return true;
        }

        public static bool ArraysEqual(byte[] ar1, byte[] ar2)
        {
            if (ar1 == null && ar2 == null) return true;
            if (ar1 == null && ar2 != null || ar1 != null && ar2 == null) return false;
            // Arrays of different lengths differ; otherwise they are compared element by element.
            if (ar1.Length != ar2.Length) return false;
            for (int i = 0; i < ar1.Length; i++)
                if (ar1[i] != ar2[i])
                    return false;
            return true;
        }

        public static byte[] Swap(byte[] data)
        {
            // Returns a reversed copy and leaves the input unchanged, as when switching a field
            // between little-endian and big-endian order.
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; ++i)
            {
                result[i] = data[data.Length - i - 1];
            }
            return result;
        }

        public static T ByteArrayToStructure<T>(byte[] bytes) where T : struct {
        // Pins the array so its address stays fixed while Marshal.PtrToStructure reads a T from
        // its first byte. The handle is freed even if marshalling throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
        T stuff;
        try {
            stuff = (T) System.Runtime.InteropServices.Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            } finally {
            handle.Free();
            }
            return stuff;
        }
    }
}
