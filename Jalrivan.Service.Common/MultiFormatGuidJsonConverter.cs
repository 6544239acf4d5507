/*
 * Reads Guid JSON values with System.Text.Json, trying the reader's own Guid parsing first and
 * falling back to Guid.Parse for other string formats. Guids are written back as JSON strings.
 */
#nullable disable
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalrivan.Service.Common
{
    /// <summary>
    /// Deserializes a Guid value represented in Compact (N), Simple (D), Parentheses (P), or Braces(B) format.
    /// https://learn.microsoft.com/en-us/dotnet/api/system.guid.toString
    /// </summary>
    public class MultiFormatGuidJsonConverter : JsonConverter<Guid>
    {
        public override Guid Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // TryGetGuid accepts only the hyphenated form, so braced, parenthesized or compact
            // text falls through to Guid.Parse.
            if (reader.TryGetGuid(out var guid))
            {
                return guid;
            }

            var value = reader.GetString();
            if (value != null)
            {
                // Guid.Parse throws FormatException for text in none of its formats.
                return Guid.Parse(value);
            }

            // Reached when the token is JSON null.
            throw new FormatException("The JSON value is not in a supported Guid format.");
        }

        public override void Write(
            Utf8JsonWriter writer, Guid value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }
}
