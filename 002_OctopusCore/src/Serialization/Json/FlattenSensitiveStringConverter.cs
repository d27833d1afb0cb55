/*
 * Writes a SensitiveString as its plain Value string instead of as an object. Reading is switched
 * off, and ReadJson throws if ever called. CanConvert matches only SensitiveString itself.
 */
using System;
using Newtonsoft.Json;
using Octopus.Data.Model;

namespace Octopus.Core.Serialization.Json;

public class FlattenSensitiveStringConverter : JsonConverter
{
    public override bool CanRead => false;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value == null)
            writer.WriteNull();
        else
        {
            // The cast happens after the null check above, so only the inner Value can be null
            // here, and it is then written as JSON null.
            var v = ((SensitiveString?)value)?.Value;
            writer.WriteValue(v);
        }
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        throw new NotImplementedException("Flattened sensitive strings cannot be deserialized back to C# objects.");
    }

    public override bool CanConvert(Type type)
    {
        return type == typeof(SensitiveString);
    }
}
