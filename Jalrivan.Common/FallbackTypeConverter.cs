using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Jalrivan.Common
{
    /// <summary>
    /// Reads a polymorphic value by its "$type" name, and reads it as the fallback type when that
    /// name is missing or cannot be bound to a known type. Writing is left to the serializer.
    /// </summary>
    public class FallbackTypeConverter : JsonConverter
    {
        private readonly Type fallbackType;

        public FallbackTypeConverter(Type fallbackType)
        {
            this.fallbackType = fallbackType ?? throw new ArgumentNullException(nameof(fallbackType));
        }

        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType.IsAssignableFrom(fallbackType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var type = BindType(json.Value<string>("$type"), serializer);
            if (type == null || !objectType.IsAssignableFrom(type) || type.IsAbstract)
            {
                type = fallbackType;
            }

            json.Remove("$type");
            return json.ToObject(type, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        private static Type BindType(string typeName, JsonSerializer serializer)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            // "Full.Name, Assembly": the assembly part starts at the first comma after any generic
            // arguments.
            string assemblyName = null;
            var comma = typeName.IndexOf(',', typeName.LastIndexOf(']') + 1);
            if (comma >= 0)
            {
                assemblyName = typeName.Substring(comma + 1).Trim();
                typeName = typeName.Substring(0, comma).Trim();
            }

            try
            {
                return serializer.SerializationBinder.BindToType(assemblyName, typeName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
