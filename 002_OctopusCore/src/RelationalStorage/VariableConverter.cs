/*
 * Writes VariableDeclaration as JSON with sensitive values encrypted by the master key, and reads
 * back the current layout plus two older ones. Reading first fills a VariableDeclarationBuilder
 * from the object, then decides by which properties are present. A Type property means the current
 * layout. Without it, an IsSensitive flag is used together with either Value, or CleartextValue
 * and EncryptedValue. Both directions use the injected IMasterKeyEncryption.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Security.MasterKey;
using Octopus.Variables;

namespace Octopus.Core.RelationalStorage
{
    public class VariableConverter : JsonConverter
    {
        readonly IMasterKeyEncryption encryption;

        public VariableConverter(IMasterKeyEncryption encryption)
        {
            this.encryption = encryption;
        }

        public override void WriteJson(JsonWriter writer,
            object value,
            JsonSerializer serializer)
        {
            var declaration = (VariableDeclaration)value;
            writer.WriteStartObject();
            writer.WritePropertyName(nameof(VariableDeclaration.Id));
            writer.WriteValue(declaration.Id);
            writer.WritePropertyName(nameof(VariableDeclaration.Name));
            writer.WriteValue(declaration.Name);

            if (declaration.ShouldSerializeDescription())
            {
                writer.WritePropertyName(nameof(VariableDeclaration.Description));
                writer.WriteValue(declaration.Description);
            }

            if (declaration.ShouldSerializeType())
            {
                writer.WritePropertyName(nameof(VariableDeclaration.Type));
                writer.WriteValue(declaration.Type.Value);
            }

            writer.WritePropertyName(nameof(VariableDeclaration.Value));
            // Sensitive values are stored as base64 ciphertext, with a null value encrypted as an
            // empty string.
            if (declaration.IsSensitive)
            {
                writer.WriteValue(encryption.StringToCiphertext(declaration.Value ?? string.Empty).ToBase64());
            }
            else
            {
                writer.WriteValue(declaration.Value);
            }

            if (declaration.IsPrompted && declaration.Prompt != null)
            {
                writer.WritePropertyName(nameof(VariableDeclaration.Prompt));
                // Nested objects go through the same serializer, so its converters and settings
                // apply to them too.
                JObject.FromObject(declaration.Prompt, serializer).WriteTo(writer);
            }

            // An absent or empty scope is left out of the output entirely.
            if (declaration.Scope is { } && declaration.Scope.Keys.Any())
            {
                writer.WritePropertyName(nameof(VariableDeclaration.Scope));
                JObject.FromObject(declaration.Scope, serializer).WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            return ReadJsonInternal(reader, objectType, existingValue, serializer);
        }

        VariableDeclaration ReadJsonInternal(JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            var jsonObject = (JObject)JToken.ReadFrom(reader);
            // The builder is filled before the layout is known; the steps below only adjust its
            // value and type.
            var builder = jsonObject.ToObject<VariableDeclarationBuilder>(serializer);

            if (jsonObject.Property(nameof(VariableDeclaration.Type)) != null)
            {
                // In the current layout, Value holds base64 ciphertext only when Type is
                // Sensitive.
                if (builder.Type == VariableType.Sensitive)
                {
                    builder = builder.SetValue(encryption.ToPlaintextString(EncryptedBytes.FromBase64(builder.Value)));
                }

                return builder.Build();
            }

            // Layouts without Type are expected to carry IsSensitive; when it is true, Value is
            // ciphertext and the type becomes Sensitive.
            if (jsonObject.SelectToken(nameof(VariableDeclaration.IsSensitive))!.Value<bool>())
            {
                builder = builder.SetValue(encryption.ToPlaintextString(EncryptedBytes.FromBase64(builder.Value)))
                    .SetType(VariableType.Sensitive);
            }

            // A Value property means everything needed is already in the builder.
            if (jsonObject.Property(nameof(VariableDeclaration.Value)) != null)
            {
                return builder.Build();
            }

            // Oldest layout: a plaintext CleartextValue and an EncryptedValue object; if both are
            // present, the encrypted one is applied last and wins.
            var cleartextValue = jsonObject.SelectToken("CleartextValue")?.Value<string>();
            if (cleartextValue != null)
            {
                builder = builder.SetValue(cleartextValue);
            }

            var encryptedValue = jsonObject.SelectToken("EncryptedValue")?.Value<JObject>();
            if (encryptedValue != null)
            {
                builder = builder.SetValue(
                        encryption.ToPlaintextString(
                            encryptedValue.ToObject<EncryptedBytes>(serializer)))
                    .SetType(VariableType.Sensitive);
            }

            return builder.Build();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(VariableDeclaration);
        }
    }
}
