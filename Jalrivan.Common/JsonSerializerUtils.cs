/*
 * Holds shared Newtonsoft.Json settings that work only after Initialize has been called once with
 * the assemblies whose types may appear as type names. Initialize stores the assemblies under a
 * lock, then builds the default API settings and an indented twin through ApplyDefaultSettings.
 * ApplyDefaultSettings and both properties throw until then, and a second Initialize call throws,
 * so the assembly list cannot be replaced after setup.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Reflection;

namespace Jalrivan.Common
{
    public static class JsonSerializerUtils
    {
        public static void Initialize(Assembly[] knownAssemblies)
        {
            if (knownAssemblies == null)
            {
                throw new ArgumentNullException(nameof(knownAssemblies));
            }

            lock (SyncRoot)
            {
                if (JsonSerializerUtils.knownAssemblies != null)
                {
                    throw new InvalidOperationException("JsonSerializerUtils is already initialized");
                }

                // This must come before ApplyDefaultSettings, because that method calls
                // EnsureInitialized, which would throw while knownAssemblies is still null.
                JsonSerializerUtils.knownAssemblies = knownAssemblies;

                defaultApiSettings = new JsonSerializerSettings();
                ApplyDefaultSettings(defaultApiSettings);

                formattedSettings = new JsonSerializerSettings();
                ApplyDefaultSettings(formattedSettings);
                // Differs from the default API settings only in indenting its output.
                formattedSettings.Formatting = Formatting.Indented;
            }
        }

        public static void ApplyDefaultSettings(JsonSerializerSettings settings)
        {
            EnsureInitialized();

            settings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            settings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
            settings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            // Auto writes type metadata only when a value's runtime type differs from its declared
            // type; the binder below limits those names to types in the known assemblies.
            settings.TypeNameHandling = TypeNameHandling.Auto;

            settings.SerializationBinder = new KnownTypesBinder(knownAssemblies);
        }

        public static JsonSerializerSettings DefaultApiSettings
        {
            get
            {
                EnsureInitialized();
                return JsonSerializerUtils.defaultApiSettings;
            }
        }

        public static JsonSerializerSettings FormattedSettings
        {
            get
            {
                EnsureInitialized();
                return JsonSerializerUtils.formattedSettings;
            }
        }

        private static void EnsureInitialized()
        {
            // A non-null assembly array is the only marker of initialization.
            if (knownAssemblies == null)
            {
                throw new InvalidOperationException("JsonSerializerUtils need to be initialized before it can be used");
            }
        }

        private static readonly object SyncRoot = new object();

        private static Assembly[] knownAssemblies;

        private static JsonSerializerSettings defaultApiSettings;
        private static JsonSerializerSettings formattedSettings;
    }
}
