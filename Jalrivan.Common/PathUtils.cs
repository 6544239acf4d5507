using System;
using System.IO;
using System.Linq;

namespace Jalrivan.Common
{
    /// <summary>
    /// Files and path utility functions
    /// </summary>
    public static class PathUtils
    {
        /// <summary>
        /// Holds characters invalid for file names or paths, plus URL-sensitive characters, each
        /// only once.
        /// </summary>
        private static readonly char[] UnsafeCharacters;

        static PathUtils()
        {
            char[] invalidFileChars = Path.GetInvalidFileNameChars();
            char[] invalidPathChars = Path.GetInvalidPathChars();

            // Union removes duplicates already, so the later Distinct leaves the set unchanged.
            var uniqueChars = invalidFileChars.Union(invalidPathChars).Union(new[] { '"', '*', '?', '/', '\\', '#', '$', '%' }).Distinct();

            UnsafeCharacters = uniqueChars.ToArray();
        }

        /// <summary>
        /// Replaces all chars which are unsafe for file system or URLs with an underscore
        /// </summary>
        /// <param name="name">Name.</param>
        public static string RemoveUnsafeCharacters(string name)
        {
            string result = name;
            foreach (var unsafeChar in UnsafeCharacters)
            {
                result = result.Replace(unsafeChar, '_');
            }

            return result;
        }
    }
}
