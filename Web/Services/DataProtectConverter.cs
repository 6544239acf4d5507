/*
 * A Newtonsoft.Json converter that stores ProtectedString values as ASP.NET Core Data Protection
 * payloads. Writing protects the plain text into a JSON string, and reading unprotects it again.
 * Before each unprotect, DataProtectorKeyFixer may rewrite the on-disk key file that the payload
 * names.
 */
using System;
using Jalrivan.Entities.Common.V1;
using Microsoft.AspNetCore.DataProtection;
using NLog;
using Newtonsoft.Json;

namespace Web.Services
{
    public class DataProtectConverter : JsonConverter
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IDataProtector dataProtector;

        public DataProtectConverter(IDataProtectionProvider dataProtectionProvider)
        {
            // Payloads are bound to this purpose string, and a protector created with any other
            // purpose cannot unprotect them.
            this.dataProtector = dataProtectionProvider.CreateProtector("ProtectedString");
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ProtectedString);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var protectedData = serializer.Deserialize<string>(reader);

            if (protectedData == null)
            {
                return null;
            }

            // Errors here are logged, not thrown, so Unprotect still runs afterwards.
            DataProtectorKeyFixer.TryFixKeyForData(protectedData);
            var plainText = this.dataProtector.Unprotect(protectedData);
            return new ProtectedString(plainText);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                // A null value writes a JSON null, which ReadJson turns back into null.
                writer.WriteNull();
                return;
            }

            var data = this.dataProtector.Protect(((ProtectedString)value).GetValue());
            writer.WriteValue(data);
        }
    }
}
