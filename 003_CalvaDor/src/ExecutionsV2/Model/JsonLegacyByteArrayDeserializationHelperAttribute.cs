using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CalvaDor.ExecutionsV2.Model;

/// <summary>
/// Marks a byte-array property whose stored JSON may still hold an older form of the value. A contract
/// resolver that honours it (see <see cref="ApplyTo"/>) reads the property through
/// <see cref="JsonLegacyByteArrayDeserializationHelper"/>; writing keeps the current form.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class JsonLegacyByteArrayDeserializationHelperAttribute : Attribute
{
    /// <summary>
    /// Gives the property the legacy-aware converter when its member carries this attribute and no
    /// other converter was chosen for it.
    /// </summary>
    public static void ApplyTo(JsonProperty property, MemberInfo member)
    {
        if (property.Converter == null && member.GetCustomAttribute<JsonLegacyByteArrayDeserializationHelperAttribute>() != null)
            property.Converter = JsonLegacyByteArrayDeserializationHelper.Instance;
    }
}

/// <summary>
/// Reads a byte array from its current JSON form (a base64 string) and from the older forms: an array
/// of numbers, a "0x"-prefixed hexadecimal string, or an object holding the base64 text under "$value".
/// Writes the current form.
/// </summary>
public sealed class JsonLegacyByteArrayDeserializationHelper : JsonConverter
{
    public static readonly JsonLegacyByteArrayDeserializationHelper Instance = new();

    public override bool CanConvert(Type objectType) => objectType == typeof(byte[]);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is byte[] bytes)
            writer.WriteValue(bytes);
        else
            writer.WriteNull();
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        switch (reader.TokenType)
        {
            case JsonToken.Null:
                return null;
            case JsonToken.Bytes:
                return reader.Value;
            case JsonToken.String:
                return FromText((string)reader.Value!);
            case JsonToken.StartArray:
                var items = new List<byte>();
                while (reader.Read() && reader.TokenType != JsonToken.EndArray)
                {
                    if (reader.TokenType == JsonToken.Comment)
                        continue;
                    items.Add(Convert.ToByte(reader.Value, CultureInfo.InvariantCulture));
                }
                return items.ToArray();
            case JsonToken.StartObject:
                byte[]? result = null;
                while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                {
                    if (reader.TokenType != JsonToken.PropertyName)
                        continue;
                    var name = (string)reader.Value!;
                    reader.Read();
                    if (name == "$value")
                        result = (byte[]?)ReadJson(reader, objectType, existingValue, serializer);
                    else
                        reader.Skip();
                }
                return result;
            default:
                throw new JsonSerializationException($"Unexpected token {reader.TokenType} when reading a byte array.");
        }
    }

    static byte[] FromText(string text)
    {
        if (text.Length == 0)
            return Array.Empty<byte>();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return Convert.FromHexString(text.Substring(2));
        return Convert.FromBase64String(text);
    }
}

/// <summary>
/// The executions store's contract resolver: non-public setters as <see cref="Octopus.Core.RelationalStorage.PrivateMemberContractResolver"/>,
/// and members marked with <see cref="JsonLegacyByteArrayDeserializationHelperAttribute"/> read through the legacy-aware converter.
/// </summary>
public class LegacyByteArrayAwarePrivateMemberContractResolver : Octopus.Core.RelationalStorage.PrivateMemberContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);
        JsonLegacyByteArrayDeserializationHelperAttribute.ApplyTo(property, member);
        return property;
    }
}
