/*
 * Converts PropertyValue to and from JSON with Json.NET. Writing turns a null value into JSON
 * null, a sensitive value into an object whose SensitiveValue holds base64 master-key ciphertext,
 * and anything else into a plain value. Reading accepts a plain string, or an object checked for
 * SensitiveValue, then CleartextValue, then EncryptedValue, in that order. Any other shape becomes
 * a non-sensitive PropertyValue with a null value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Security.MasterKey;
using Octopus.Variables;

namespace Octopus.Core.RelationalStorage;

public class PropertyValueConverter : JsonConverter
{
    public static readonly string SensitiveValuePropertyName = "SensitiveValue";
    public static readonly string EncryptedValuePropertyName = "EncryptedValue";

    readonly IMasterKeyEncryption encryption;

    public PropertyValueConverter(IMasterKeyEncryption encryption)
        => this.encryption = encryption;

    public override bool CanRead => true;

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        var propertyValue = value as PropertyValue;
        // A PropertyValue whose Value is null is written as JSON null, the same as a null object,
        // so both read back as the null fallback.
        if (propertyValue == null || propertyValue.Value == null)
        {
            writer.WriteNull();
            return;
        }

        if (propertyValue.IsSensitive)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(SensitiveValuePropertyName);
            // The plaintext is encrypted with the master key and base64 encoded, so no readable
            // value is written for sensitive entries.
            writer.WriteValue(encryption.StringToCiphertext(propertyValue.Value).ToBase64());
            writer.WriteEndObject();
        }
        else
        {
            writer.WriteValue(propertyValue.Value);
        }
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.String)
        {
            // A bare JSON string is always taken as non-sensitive.
            return new PropertyValue((string)reader.Value, false);
        }
        if (reader.TokenType == JsonToken.StartObject)
        {
            // Reads the whole object so the reader ends past it, whichever property then matches.
            var token = JToken.ReadFrom(reader);
            var sensitiveValue = token.Value<string>(SensitiveValuePropertyName);
            if (sensitiveValue != null)
                return new PropertyValue(encryption.ToPlaintextString(EncryptedBytes.FromBase64(sensitiveValue)), true);

            var cleartextValue = token.Value<string>("CleartextValue");
            // An empty or whitespace-only CleartextValue falls through to the EncryptedValue check
            // instead of being returned.
            if (!string.IsNullOrWhiteSpace(cleartextValue))
                return new PropertyValue(cleartextValue, false);

            var encryptedValue = token.Value<JObject>(EncryptedValuePropertyName);
            if (encryptedValue != null)
                return new PropertyValue(encryption.ToPlaintextString(encryptedValue.ToObject<EncryptedBytes>()), true);
        }

        // Reached for null, numbers, arrays, and objects with none of the three properties.
        return new PropertyValue(null, false);
    }

    public override bool CanConvert(Type objectType)
    {
        // Uses IsAssignableFrom, so types derived from PropertyValue are handled too.
        if (typeof(PropertyValue).IsAssignableFrom(objectType))
            return true;

        return false;
    }
}
