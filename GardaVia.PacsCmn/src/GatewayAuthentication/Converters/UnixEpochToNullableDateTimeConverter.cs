/*
 * Reads a JSON Unix timestamp in seconds or milliseconds into a UTC DateTime?, as used for the
 * token's issued_at. It writes a value back as whole seconds since the Unix epoch, or as JSON
 * null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaVia.PacsCmn.GatewayAuthentication.Converters
{
    public class UnixEpochToNullableDateTimeConverter : JsonConverter<DateTime?>
    {
        /// <summary>
        /// These are the seconds that DateTimeOffset can represent, -62135596800 to 253402300799;
        /// Read uses them to guess the unit.
        /// </summary>
        private static readonly long UnixMinSeconds = DateTimeOffset.MinValue.ToUnixTimeSeconds();
        private static readonly long UnixMaxSeconds = DateTimeOffset.MaxValue.ToUnixTimeSeconds();

        /// <summary>
        /// true forces seconds, false forces milliseconds, and null lets Read guess from the
        /// value's size.
        /// </summary>
        public bool? IsFormatInSeconds { get; set; }

        public override DateTime? Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            try
            {
                if (reader.TryGetInt64(out long value))
                {
                    // With no forced unit, 1700000000 lies strictly inside the seconds range and
                    // is read as seconds. 1700000000000 exceeds 253402300799, so it is read as
                    // milliseconds.
                    if (IsFormatInSeconds == true || (IsFormatInSeconds == null && value > UnixMinSeconds && value < UnixMaxSeconds))
                    {
                        return DateTimeOffset.FromUnixTimeSeconds(value).UtcDateTime;
                    }
                    else
                    {
                        return DateTimeOffset.FromUnixTimeMilliseconds(value).UtcDateTime;
                    }
                }
            }
            catch
            {
            }
            // Reached for a non-integer number, or when a non-numeric token or an out-of-range
            // value makes the reader or the conversion throw.
            return null;
        }

        public override void Write(
            Utf8JsonWriter writer,
            DateTime? value,
            JsonSerializerOptions options)
        {
            if (value != null)
            {
                // Seconds since the Unix epoch, truncated toward zero; ToUniversalTime treats a
                // value of Unspecified kind as local time.
                long seconds = (int)Math.Truncate(value.Value.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                writer.WriteNumberValue(seconds);
            }
            else
            {
                writer.WriteNullValue();
            }
        }
    }
}
