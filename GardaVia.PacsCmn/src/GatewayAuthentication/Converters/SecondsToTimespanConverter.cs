/*
 * Converts between a JSON whole number of seconds and a TimeSpan, as used for the token's
 * expires_in.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaVia.PacsCmn.GatewayAuthentication.Converters
{
    public class SecondsToTimespanConverter : JsonConverter<TimeSpan>
    {
        public override TimeSpan Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // GetUInt64 accepts only non-negative integers, so 3600 becomes one hour while -1 or
            // 3600.5 throws.
            return TimeSpan.FromSeconds(reader.GetUInt64());
        }

        public override void Write(
            Utf8JsonWriter writer,
            TimeSpan value,
            JsonSerializerOptions options)
        {
            // Fractions are truncated: 90.7 seconds is written as 90.
            writer.WriteNumberValue((ulong)value.TotalSeconds);
        }
    }
}
