using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;
using System.Reflection;

namespace Jalrivan.Common
{
    /// <summary>
    /// Leaves out of the output every property whose name is one of the ignored ones.
    /// </summary>
    public class ShouldSerializeContractResolver : DefaultContractResolver
    {
        private readonly string[] ignoredProperties;

        public ShouldSerializeContractResolver(params string[] ignoredProperties)
        {
            this.ignoredProperties = ignoredProperties ?? new string[0];
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            if (ignoredProperties.Contains(member.Name) || ignoredProperties.Contains(property.PropertyName))
            {
                property.ShouldSerialize = _ => false;
            }

            return property;
        }
    }
}
