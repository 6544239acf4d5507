/*
 * Serializes any object with Newtonsoft.Json in the caller's chosen formatting. It hands the names
 * in ignoredProperties to a ShouldSerializeContractResolver, and skips reference loops instead of
 * throwing on them.
 */
using Newtonsoft.Json;

namespace Jalrivan.Common
{
    public static class JsonConvertUtils
    {
        public static string SerializeObject(
            object obj,
            Formatting formatting,
            params string[] ignoredProperties)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings()
            {
                ContractResolver = new ShouldSerializeContractResolver(ignoredProperties),
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = formatting,
            };

            return JsonConvert.SerializeObject(obj, settings);
        }
    }
}
