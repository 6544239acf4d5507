/*
 * Reads and writes dates in the server's compact format. The adapter adds it to its serializer
 * settings, so every DateTime it reads or writes uses this format.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Web.Services.TeamCity
{
    public class TeamCityDateTimeConvertor : DateTimeConverterBase
    {
        private static readonly string DateFormat = "yyyyMMddTHHmmsszzz";

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // ParseExact throws FormatException when the text does not match the format. The
            // offset is applied and the result is converted to local time.
            return DateTime.ParseExact(reader.Value.ToString(), DateFormat, DateTimeFormatInfo.InvariantInfo);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // zzz writes the offset as "+01:00"; the compact form has no colon.
            writer.WriteValue(((DateTime) value).ToString(DateFormat, DateTimeFormatInfo.InvariantInfo).Replace(":", ""));
        }
    }
}
