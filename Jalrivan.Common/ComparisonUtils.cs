using Newtonsoft.Json;
using System;

namespace Jalrivan.Common
{
    public static class ComparisonUtils
    {
        /// <summary>
        /// Compares two object graphs by value. Slow: the JSON modes serialize both objects.
        /// </summary>
        public static bool DeepEqualsSlow(object a, object b, ComparisonMode mode = ComparisonMode.NewtonsoftJson)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            switch (mode)
            {
                case ComparisonMode.Equals:
                    return a.Equals(b);
                case ComparisonMode.SystemJson:
                    return System.Text.Json.JsonSerializer.Serialize(a, a.GetType()) == System.Text.Json.JsonSerializer.Serialize(b, b.GetType());
                case ComparisonMode.NewtonsoftJson:
                    return a.GetType() == b.GetType()
                        && JsonConvert.SerializeObject(a, ComparisonSettings) == JsonConvert.SerializeObject(b, ComparisonSettings);
                default:
                    throw new NotSupportedException($"Comparison mode {mode} is not supported");
            }
        }

        private static readonly JsonSerializerSettings ComparisonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };
    }
}
