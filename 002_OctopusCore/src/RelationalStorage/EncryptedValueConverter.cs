/*
 * Stores byte arrays, strings and string arrays as master-key-encrypted base64 JSON and turns them
 * back on read. WriteJson encrypts each value through the injected IMasterKeyEncryption and writes
 * base64 text. ReadJson accepts a base64 string, a JSON object holding EncryptedBytes, or an array
 * of base64 strings, and decrypts according to the requested type. CanConvert accepts every type,
 * so unsupported types fail only when written or read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage
{
    public class EncryptedValueConverter : JsonConverter
    {
        /// <summary>
        /// The only state the converter holds; every encrypt and decrypt call goes through it.
        /// </summary>
        readonly IMasterKeyEncryption encryption;

        public EncryptedValueConverter(IMasterKeyEncryption encryption)
        {
            this.encryption = encryption;
        }

        public override bool CanRead => true;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            if (value is byte[] bytes)
            {
                writer.WriteValue(encryption.ToCiphertext(bytes).ToBase64());
                return;
            }

            if (value is string s)
            {
                writer.WriteValue(encryption.StringToCiphertext(s).ToBase64());
                return;
            }

            if (value is string[] strings)
            {
                writer.WriteStartArray();
                // Null items are skipped, so ["a", null, "b"] is written as two ciphertexts and
                // reads back as a two-element array.
                foreach (var item in strings)
                    // We don't support `null` values in an array
                    if (item != null)
                        writer.WriteValue(encryption.StringToCiphertext(item).ToBase64());
                writer.WriteEnd();
                return;
            }

            // Any other runtime type, for example int or List<string>, ends up here, since the
            // checks above match only byte[], string and string[] exactly.
            throw new NotSupportedException($"The type '{value.GetType()}' cannot be encrypted: unable to write value: {value}");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    // If it's a JsonObject, we expect an EncryptedBytes
                    var obj = JToken.ReadFrom(reader);
                    // The object is first loaded whole, then mapped onto EncryptedBytes, then
                    // decrypted as string or byte[] according to objectType.
                    return Decrypt(obj.ToObject<EncryptedBytes>(), objectType);
                case JsonToken.String:
                    return Decrypt(EncryptedBytes.FromBase64((string) reader.Value), objectType);
                case JsonToken.StartArray:
                    // This is slightly more robust than checking the `objectType`
                    // for a type assignable from `JArray` (i.e., `List<string>`).
                    var strings = new List<string>();
                    // Each element is decrypted as a string regardless of objectType, so the
                    // result is always string[].
                    while (reader.Read() && reader.TokenType != JsonToken.EndArray)
                        strings.Add(encryption.ToPlaintextString(EncryptedBytes.FromBase64((string) reader.Value)));
                    return strings.ToArray();
                default:
                    throw new InvalidOperationException($"Unexpected token: {reader.TokenType}");
            }
        }

        object Decrypt(EncryptedBytes bytes, Type objectType)
        {
            // Only string and byte[] targets are supported; any other requested type throws.
            if (objectType == typeof(string))
                return encryption.ToPlaintextString(bytes);
            if (objectType == typeof(byte[]))
                return encryption.ToPlaintext(bytes);
            throw new Exception($"Unexpected object type: {objectType}");
        }

        public override bool CanConvert(Type objectType) => true;
    }
}
