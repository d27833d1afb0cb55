using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Variables;

namespace CalvaDor.MessageContracts;

/// <summary>
/// The value of a property as the API carries it: plain text, or a sensitive value that is never
/// shown.
/// </summary>
public class PropertyValueResource
{
    public PropertyValueResource(string? value) : this(value, false)
    {
    }

    /// <summary>
    /// A sensitive value keeps the text only as the new value of its <see cref="SensitiveValue"/>.
    /// </summary>
    public PropertyValueResource(string? value, bool isSensitive)
    {
        IsSensitive = isSensitive;
        if (isSensitive)
        {
            SensitiveValue = new SensitiveValue { HasValue = value != null, NewValue = value };
        }
        else
        {
            Value = value;
        }
    }

    public PropertyValueResource(SensitiveValue sensitiveValue)
    {
        IsSensitive = true;
        SensitiveValue = sensitiveValue;
    }

    /// <summary>
    /// A string is a plain value.
    /// </summary>
    public static implicit operator PropertyValueResource(string? value) => new(value);

    public bool IsSensitive { get; }

    public string? Value { get; }

    public SensitiveValue? SensitiveValue { get; }

    /// <summary>
    /// The stored form: a plain value as it is, a sensitive one by the new value it carries.
    /// </summary>
    public PropertyValue ToModel() => IsSensitive ? new PropertyValue(SensitiveValue?.NewValue, true) : new PropertyValue(Value);

    /// <summary>
    /// Writes a plain value as a JSON string and a sensitive one as its object; reads either back.
    /// </summary>
    public class PropertyValueJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(PropertyValueResource);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            var resource = (PropertyValueResource?)value;
            if (resource == null)
            {
                writer.WriteNull();
            }
            else if (resource.IsSensitive)
            {
                serializer.Serialize(writer, resource.SensitiveValue);
            }
            else
            {
                writer.WriteValue(resource.Value);
            }
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return null;
                case JsonToken.StartObject:
                    var sensitiveValue = JObject.Load(reader).ToObject<SensitiveValue>(serializer)!;
                    return new PropertyValueResource(sensitiveValue);
                default:
                    return new PropertyValueResource(JToken.Load(reader).ToString());
            }
        }
    }
}
