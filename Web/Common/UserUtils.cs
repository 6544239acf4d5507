/*
 * Reduces a user name to its bare account part by trimming, cutting at '@' and dropping any
 * backslash prefix.
 */
using System.Linq;

namespace Web.Common
{
    using Jalrivan.Common;
    using Jalrivan.Entities.Monitoring.V2;

    public class UserUtils
    {
        public static string GetUserNameWithoutDomain(string name)
        {
            var trimmedName = name.Trim();
            trimmedName = trimmedName.Split('@').First();
            trimmedName = trimmedName.Split('\\').Last();
            return trimmedName;
        }
    }
}
