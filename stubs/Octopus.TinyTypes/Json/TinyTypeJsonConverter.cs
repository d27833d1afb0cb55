// Stand-in for the Octopus.TinyTypes library (outside code that no registry here serves): written from this program's calls.
using Newtonsoft.Json;

namespace Octopus.TinyTypes.Json;

/// <summary>
/// Writes a tiny type as its underlying value ("Projects-1", a Guid string ...) and reads it back into
/// the tiny type through its one-argument constructor. JSON null reads as null.
/// </summary>
public class TinyTypeJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType.IsTinyType();

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is null)
        {
            writer.WriteNull();
            return;
        }

        var valueProperty = value.GetType().GetProperty("Value") ?? throw new JsonSerializationException($"{value.GetType().FullName} has no Value");
        serializer.Serialize(writer, valueProperty.GetValue(value));
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        var tinyType = Nullable.GetUnderlyingType(objectType) ?? objectType;
        var underlyingType = tinyType.UnderlyingValueType();
        var value = serializer.Deserialize(reader, underlyingType);
        if (value is null)
            return null;

        var create = typeof(TinyType<>).MakeGenericType(underlyingType).GetMethod(nameof(TinyType<string>.Create), new[] { typeof(Type), underlyingType })!;
        try
        {
            return create.Invoke(null, new[] { tinyType, value });
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw new JsonSerializationException($"Error converting value {value} to type '{tinyType.FullName}': {ex.InnerException.Message}", ex.InnerException);
        }
    }
}
