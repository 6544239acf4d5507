using System;
using System.Collections.Generic;

namespace Web.Utils
{
    public static class EmailUtils
    {
        private static readonly char[] Separators = { ',', ';', ' ', '\t', '\r', '\n' };

        /// <summary>
        /// The addresses of a text that separates them by commas, semicolons, spaces or lines.
        /// </summary>
        public static IEnumerable<string> SplitEmails(string emails)
        {
            return (emails ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
