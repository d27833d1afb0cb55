// Stand-in for the shared library's TypedSubTypeConverter (outside code that no registry here serves): written from this program's calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Octopus.Shared.Util;

/// <summary>
/// Stores a value declared as <typeparamref name="T"/> together with the name of its runtime type,
/// so a subtype of <typeparamref name="T"/> reads back as that subtype:
/// <c>{ "Type": "&lt;assembly-qualified name&gt;", "Value": { ... } }</c>.
/// </summary>
public class TypedSubTypeConverter<T> : JsonConverter
{
    const string TypePropertyName = "Type";
    const string ValuePropertyName = "Value";

    public override bool CanConvert(Type objectType) => typeof(T).IsAssignableFrom(objectType);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        var runtimeType = value.GetType();
        writer.WriteStartObject();
        writer.WritePropertyName(TypePropertyName);
        writer.WriteValue(runtimeType.AssemblyQualifiedName);
        writer.WritePropertyName(ValuePropertyName);
        serializer.Serialize(writer, value, runtimeType);
        writer.WriteEndObject();
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        var container = JObject.Load(reader);
        var typeName = container.Value<string>(TypePropertyName);
        var valueToken = container[ValuePropertyName];
        if (typeName == null || valueToken == null)
            throw new JsonSerializationException($"Expected '{TypePropertyName}' and '{ValuePropertyName}' properties for a {typeof(T).Name}.");

        var runtimeType = Type.GetType(typeName, throwOnError: true)!;
        if (!typeof(T).IsAssignableFrom(runtimeType))
            throw new JsonSerializationException($"The stored type '{typeName}' is not a {typeof(T).FullName}.");

        return valueToken.ToObject(runtimeType, serializer);
    }
}
