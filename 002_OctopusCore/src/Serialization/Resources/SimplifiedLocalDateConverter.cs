/*
 * Converts NodaTime LocalDate values to and from JSON strings in a short text format by using the
 * ToShortFormat and FromShortFormat extensions. JSON null maps to a null value, and any other
 * value or token type throws.
 */
using Newtonsoft.Json;
using NodaTime;
using Octopus.Core.Extensions;

namespace Octopus.Core.Serialization.Resources;

public class SimplifiedLocalDateConverter : JsonConverter
{
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        // The pattern unboxes the value, so only a boxed LocalDate passes; any other type is
        // rejected.
        if (value is not LocalDate d)
        {
            throw new JsonSerializationException("Expected object of type " + typeof(LocalDate).FullName);
        }

        writer.WriteValue(d.ToShortFormat());
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        if (reader.TokenType == JsonToken.String)
        {
            // If the token's Value is null, the null-conditional chain returns null instead of
            // throwing.
            return reader.Value?.ToString()?.FromShortFormat();
        }

        // Numbers, objects and other non-string tokens throw a plain Exception, not a
        // JsonSerializationException.
        throw new Exception("Unable to parse token type " + reader.TokenType + " as string");
    }

    public override bool CanConvert(Type objectType)
    {
        return typeof(LocalDate).IsAssignableFrom(objectType);
    }
}
