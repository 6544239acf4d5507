/*
 * Adds two string helpers: a prefix cut to a maximum length, and an ordinal, case-insensitive
 * substring test.
 */
using System;

namespace Jalrivan.Common
{
    public static class StringExtensions
    {
        public static string Truncate(this String str, int maxLength)
        {
            return str.Substring(0, Math.Min(str.Length, maxLength));
        }
        public static bool ContainsCI(this string str, string containedValue)
        {
            // A null str makes the lifted comparison false, so the method returns false.
            return str?.IndexOf(containedValue, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
