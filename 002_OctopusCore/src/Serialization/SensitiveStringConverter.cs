/*
 * Stores SensitiveString values in JSON as text encrypted with the master key. Writing encrypts
 * the plain string through the injected IMasterKeyEncryption and writes the ciphertext as base64.
 * Reading accepts either that base64 string or an object token bound to EncryptedBytes, decrypts
 * it to the plain string and wraps the result with ToSensitiveString. A JSON null gives null, and
 * any other token throws.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Data.Model;

namespace Octopus.Core.Serialization
{
    public class SensitiveStringConverter : Newtonsoft.Json.JsonConverter
    {
        readonly IMasterKeyEncryption masterKey;
        public SensitiveStringConverter(IMasterKeyEncryption masterKey)
        {
            this.masterKey = masterKey;
        }

        public override bool CanConvert(Type type)
        {
            return type == typeof(SensitiveString);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            var decipheredString = ((SensitiveString?)value)?.Value;
            // The string goes through StringToCiphertext, matching ToPlaintextString on the read
            // side, so a written value reads back as the same text.
            var cipherText = masterKey.StringToCiphertext(decipheredString);
            var encryptedString = cipherText.ToBase64();
            writer.WriteValue(encryptedString);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType == JsonToken.StartObject)
            {
                // The object token is read whole, which moves the reader past it, and is then
                // bound to EncryptedBytes by its property names.
                var obj = JToken.ReadFrom(reader);
                return Decrypt(obj.ToObject<EncryptedBytes>(), objectType);
            }

            if (reader.TokenType == JsonToken.String)
            {
                var encryptedString = (string?)reader.Value;
                // A string token whose value is null gives null; otherwise the text is
                // base64-decoded, decrypted and wrapped.
                return encryptedString == null
                    ? null
                    : masterKey.ToPlaintextString(EncryptedBytes.FromBase64(encryptedString)).ToSensitiveString();
            }

            throw new InvalidOperationException("Unexpected token: " + reader.TokenType);
        }

        private SensitiveString Decrypt(EncryptedBytes? bytes, Type objectType)
        {
            // Decrypt only yields a SensitiveString; a request for any other type throws.
            if (objectType == typeof(SensitiveString))
            {
                return masterKey.ToPlaintextString(bytes!).ToSensitiveString();
            }

            throw new Exception($"Unexpected object type: {objectType}");
        }
    }
}
