/*
 * Strips optional leading refs/, remotes/ and heads/ or origin/ segments, in that order, so
 * refs/remotes/origin/main becomes main; null or empty names pass through unchanged.
 */
using System.Text.RegularExpressions;

namespace Web.Utils
{
    public static class BranchNameNormalizer
    {
        public static string GetNormalizedBranchName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            return Regex.Replace(name, @"^(refs\/)?(remotes\/)?(heads\/|origin\/)?(.+)?$", "$4", RegexOptions.IgnoreCase);
        }
    }
}
