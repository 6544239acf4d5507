using Newtonsoft.Json;
using System.IO;

namespace Jalrivan.Common
{
    public static class JsonSerializerExtensions
    {
        public static void SerializeToFile(this JsonSerializer serializer, string path, object value)
        {
            using (var writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, value);
            }
        }

        public static T DeserializeFromFile<T>(this JsonSerializer serializer, string path)
        {
            using (var reader = new StreamReader(path))
            using (var jsonReader = new JsonTextReader(reader))
            {
                return serializer.Deserialize<T>(jsonReader);
            }
        }
    }
}
