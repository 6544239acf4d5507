/*
 * Hashes a string with SHA-256 and returns the digest as 64 uppercase hex characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Jalrivan.Common
{
    public static class SecurityUtils
    {
        public static string GetSha256(this string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // ASCII encoding turns each non-ASCII character into '?' before hashing, so "é"
                // and "?" hash the same.
                return BitConverter.ToString(sha256.ComputeHash(Encoding.ASCII.GetBytes(text))).Replace("-", string.Empty);
            }
        }
    }
}
