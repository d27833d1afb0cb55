/*
 * Reads and writes NodaTime time zones as strings using Windows time zone ids. A JSON null maps to
 * a null zone, and any other token kind throws.
 */
using System;
using Newtonsoft.Json;
using NodaTime;
using Octopus.Core.Extensions;

namespace Octopus.Core.Serialization.Json;

public class CrossPlatformDateTimeZoneJsonConverter : JsonConverter<DateTimeZone>
{
    public override void WriteJson(JsonWriter writer, DateTimeZone? value, JsonSerializer serializer)
    {
        if (value == null!)
        {
            writer.WriteNull();
            return;
        }

        // The zone is written as its Windows id, so output stays the same whichever zone provider
        // produced the value.
        writer.WriteValue(value.ToWindowsTimeZoneId());
    }

    public override DateTimeZone? ReadJson(JsonReader reader, Type objectType, DateTimeZone? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        if (reader.TokenType == JsonToken.String)
            return ((string)reader.Value!).ToDateTimeZone();

        throw new Exception($"Unable to parse token type {reader.TokenType} as a Time Zone");
    }
}
