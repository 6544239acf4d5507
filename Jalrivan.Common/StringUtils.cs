/*
 * Converts bytes to and from hex without separators, and compares URLs ignoring case and trailing
 * slashes.
 */
using System;

namespace Jalrivan.Common
{
    public static class StringUtils
    {
        public static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
        public static byte[] FromHex(string str)
        {
            // An odd length such as "ABC" makes the final Substring(2, 2) throw.
            byte[] bytes = new byte[str.Length / 2];
            for (int i = 0; i < str.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(str.Substring(i, 2), 16);
            }

            return bytes;
        }
        public static bool UrlEqualsCI(string url1, string url2)
        {
            string s1 = url1?.TrimEnd('/').ToLower();
            string s2 = url2?.TrimEnd('/').ToLower();

            return s1 == s2;
        }
    }
}
