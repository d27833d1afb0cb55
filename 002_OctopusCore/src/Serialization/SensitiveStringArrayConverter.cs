/*
 * Stores SensitiveStringArray values as a single encrypted string. WriteJson serializes the array
 * to JSON text such as ["a","b"], encrypts that text with the master key and writes the ciphertext
 * as base64. ReadJson accepts either that base64 string or an object form bound to EncryptedBytes.
 * It decrypts the value back to JSON text and deserializes it into a string[]. A JSON null stays
 * null, and any other token throws.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Serialization
{
    public class SensitiveStringArrayConverter : Newtonsoft.Json.JsonConverter
    {
        readonly IMasterKeyEncryption masterKey;

        public SensitiveStringArrayConverter(IMasterKeyEncryption masterKey)
        {
            this.masterKey = masterKey;
        }

        public override bool CanConvert(Type type)
        {
            return type == typeof(SensitiveStringArray);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // The whole array becomes one JSON string first, so a single ciphertext covers all
            // elements and keeps their order.
            var decipheredJsonString = JsonConvert.SerializeObject(((SensitiveStringArray)value).Value);
            var cipherText = masterKey.StringToCiphertext(decipheredJsonString);
            var encryptedJson = cipherText.ToBase64();
            writer.WriteValue(encryptedJson);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType == JsonToken.StartObject)
            {
                // The object form is read as a whole token tree and bound to EncryptedBytes by its
                // property names, instead of being base64-decoded.
                var obj = JToken.ReadFrom(reader);
                return Decrypt(obj.ToObject<EncryptedBytes>(), objectType);
            }

            if (reader.TokenType == JsonToken.String)
            {
                // A string token whose value is null gives null; otherwise the text goes through
                // base64 decoding, decryption, and JSON parsing into string[].
                var encryptedString = reader.Value as string;
                return encryptedString == null
                    ? null
                    : new SensitiveStringArray(
                        JsonConvert.DeserializeObject<string[]>(masterKey.ToPlaintextString(EncryptedBytes.FromBase64(encryptedString))));
            }

            throw new InvalidOperationException("Unexpected token: " + reader.TokenType);
        }

        private SensitiveStringArray Decrypt(EncryptedBytes? bytes, Type objectType)
        {
            // Decrypt only produces a SensitiveStringArray; a request for any other type throws.
            if (objectType == typeof(SensitiveStringArray))
            {
                return new SensitiveStringArray(JsonConvert.DeserializeObject<string[]>(masterKey.ToPlaintextString(bytes!)));
            }

            throw new Exception($"Unexpected object type: {objectType}");
        }
    }
}
