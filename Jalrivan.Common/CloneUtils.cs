using Newtonsoft.Json;
using System.Reflection;

namespace Jalrivan.Common
{
    public static class CloneUtils
    {
        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly JsonSerializerSettings CloneSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        /// <summary>
        /// A copy of the object's fields: referenced objects and collections are shared with the
        /// original.
        /// </summary>
        public static T ShalowClone<T>(this T obj)
        {
            return obj == null ? obj : (T)MemberwiseCloneMethod.Invoke(obj, null);
        }

        /// <summary>
        /// A copy made by serializing the object to JSON and reading it back as its runtime type,
        /// so only what serializes is copied.
        /// </summary>
        public static T DeepCloneUsingSerialization<T>(this T obj)
        {
            if (obj == null)
            {
                return obj;
            }

            var json = JsonConvert.SerializeObject(obj, CloneSettings);
            return (T)JsonConvert.DeserializeObject(json, obj.GetType(), CloneSettings);
        }
    }
}
