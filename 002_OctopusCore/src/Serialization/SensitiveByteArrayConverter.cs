/*
 * Stores SensitiveByteArray values in JSON as text encrypted with the master key. Writing takes
 * the raw bytes, encrypts them with the injected IMasterKeyEncryption and writes the ciphertext as
 * a base64 string. Reading reverses this: it decodes the base64, decrypts, and wraps the bytes
 * again. JSON null maps to a null value in both directions.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.Serialization
{
    public class SensitiveByteArrayConverter : Newtonsoft.Json.JsonConverter
    {
        readonly IMasterKeyEncryption masterKey;
        public SensitiveByteArrayConverter(IMasterKeyEncryption masterKey)
        {
            this.masterKey = masterKey;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // The unwrapped byte payload is encrypted as a whole, and the resulting ciphertext is
            // stored as one base64 string value.
            var objValue = ((SensitiveByteArray?)value)?.Value;
            var cipherText = masterKey.ToCiphertext(objValue);
            var encryptedValue = cipherText.ToBase64();
            writer.WriteValue(encryptedValue);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType == JsonToken.String)
            {
                var encryptedString = (string?)reader.Value;
                return encryptedString == null
                    ? null
                    : ToSensitiveByteArray(masterKey.ToPlaintext(EncryptedBytes.FromBase64(encryptedString)));
            }

            // Only null and string tokens are accepted; a number or an object, for example, throws
            // with the token type in the message.
            throw new InvalidOperationException("Unexpected token: " + reader.TokenType);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(SensitiveByteArray);
        }

        /// <summary>
        /// Keeps a null array as null instead of wrapping it.
        /// </summary>
        internal static SensitiveByteArray? ToSensitiveByteArray(byte[]? value)
        {
            return value != null ? new SensitiveByteArray(value) : null;
        }
    }
}
