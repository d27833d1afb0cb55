/*
 * Converts nullable NodaTime Instants to and from JSON, writing extended ISO text. On reading it
 * accepts a null, a date token already parsed by the reader, or a string.
 */
using System;
using Newtonsoft.Json;
using NodaTime;
using NodaTime.Extensions;
using NodaTime.Text;

namespace Octopus.Core.Serialization.Json;

public class PermissiveInstantJsonConverter : JsonConverter<Instant?>
{
    public override void WriteJson(JsonWriter writer, Instant? value, JsonSerializer serializer)
    {
        if (!value.HasValue)
        {
            writer.WriteNull();
            return;
        }

        // ExtendedIso keeps fractional seconds, up to nanosecond precision, instead of truncating
        // them.
        var formatted = InstantPattern.ExtendedIso.Format(value.Value);
        writer.WriteValue(formatted);
    }

    public override Instant? ReadJson(JsonReader reader, Type objectType, Instant? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        if (reader.TokenType == JsonToken.Date)
            return reader.Value switch
            {
                DateTimeOffset dto => dto.ToInstant(),
                DateTime dt => new DateTimeOffset(dt).ToInstant(),
                _ => throw new ArgumentOutOfRangeException()
            };

        if (reader.TokenType == JsonToken.String)
            return DateTimeOffset.Parse((string)reader.Value!).ToInstant();

        throw new Exception($"Unable to parse token type {reader.TokenType} as Instant");
    }
}
