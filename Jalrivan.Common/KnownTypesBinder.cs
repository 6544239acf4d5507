/*
 * Maps types to and from the names Newtonsoft.Json writes as type metadata, limited to types in a
 * fixed set of assemblies. A name is only the full type name, with no assembly, so it must be
 * unique across every known assembly. Both directions throw when a name is missing or is shared by
 * more than one type.
 */
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;

namespace Jalrivan.Common
{
    public class KnownTypesBinder : ISerializationBinder
    {
        public KnownTypesBinder(Assembly[] knownAssemblies)
        {
            if (knownAssemblies == null)
            {
                throw new ArgumentNullException(nameof(knownAssemblies));
            }

            // GetTypes runs on every assembly only at the first bind, and the result is built
            // once. Keys ignore case, so "App.Item" and "app.item" in two assemblies form one
            // group of two, and any bind on that name throws.
            this.typesByName = new Lazy<ImmutableDictionary<string, Type[]>>(
                () => knownAssemblies
                .SelectMany(a => a.GetTypes())
                .GroupBy(t => GetSerializedTypeName(t))
                .ToImmutableDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase));
        }

        public Type BindToType(string assemblyName, string typeName)
        {
            // assemblyName is ignored, and the lookup uses the type name alone.
            if (this.typesByName.Value.TryGetValue(typeName, out var types))
            {
                if (types.Length > 1)
                {
                    throw new InvalidOperationException($"There are multiple types with name $'{typeName}' in known assemblies. There can be only one type with this name for deserialization.");
                }

                return types[0];
            }
            else
            {
                throw new InvalidOperationException($"Cannot find the type with name $'{typeName}' in known assemblies");
            }
        }

        public static string GetSerializedTypeName(Type type)
        {
            return type.FullName;
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            // Writes no assembly name, and checks that the type name will resolve back to exactly
            // this one type in BindToType.
            assemblyName = null;
            typeName = GetSerializedTypeName(serializedType);

            if (this.typesByName.Value.TryGetValue(typeName, out var types))
            {
                if (types.Length > 1)
                {
                    throw new InvalidOperationException($"There are multiple types with name $'{typeName}' in known assemblies. There can be only one type with this name for serialization.");
                }
            }
            else
            {
                throw new InvalidOperationException($"The type name '{typeName}' in not in the known assemblies and cannot be serialized");
            }
        }

        private readonly Lazy<ImmutableDictionary<string, Type[]>> typesByName;
    }
}
