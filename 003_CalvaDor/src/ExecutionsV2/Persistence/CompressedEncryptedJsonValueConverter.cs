/*
 * Converts a value to and from a byte column for Entity Framework. On write it serializes the
 * value to UTF-8 JSON, compresses that with Zstandard and encrypts the compressed bytes through
 * the master key encryption service; on read it runs the same chain in reverse. Both directions
 * build their serializer from settings passed through CustomizeSerializerSettings. That method
 * swaps the sensitive-string converters for nested ones that emit plain strings, because the whole
 * payload is already encrypted. The layer order must match on both sides: JSON, compress, encrypt
 * on write, and decrypt, decompress, JSON on read.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Serialization;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using ZstdSharp;

namespace CalvaDor.ExecutionsV2.Persistence;

public class CompressedEncryptedJsonValueConverter<T> : ValueConverter<T, byte[]>, ICompressedJsonValueConverter
{
    /// <summary>
    /// The first lambda is the model-to-column direction and the second the column-to-model
    /// direction; both capture the same encryption service and settings.
    /// </summary>
    public CompressedEncryptedJsonValueConverter(IMasterKeyEncryption encryption, JsonSerializerSettings jsonSerializerSettings) : base(
        v => CompressJsonString(encryption, jsonSerializerSettings, v),
        v => DeserializeObject(encryption, jsonSerializerSettings, v))
    {
    }

    static Encoding EncodingForCompressedText => new UTF8Encoding(false); // DataReader doesn't handle the BOM character

    static byte[] CompressJsonString(IMasterKeyEncryption encryption, JsonSerializerSettings jsonSerializerSettings, T v)
    {
        using var ms = new MemoryStream();
        // The inner streams are disposed at the end of this block, before ToArray, so the
        // compressor and the encryptor write their last bytes into ms before it is copied out.
        using (var encryptedStream = encryption.WriteCiphertextTo(ms))
        using (var compressionStream = new CompressionStream(encryptedStream))
        using (var sw = new StreamWriter(compressionStream, EncodingForCompressedText))
        using (var tw = new JsonTextWriter(sw))
        {
            var serializer = JsonSerializer.CreateDefault(CustomizeSerializerSettings(jsonSerializerSettings));
            serializer.Serialize(tw, v);
        }

        return ms.ToArray();
    }

    static T? DeserializeObject(IMasterKeyEncryption encryption, JsonSerializerSettings jsonSerializerSettings, byte[] v)
    {
        using var ms = new MemoryStream(v);
        // Decryption wraps the raw bytes first, then decompression, then text decoding, which
        // mirrors the write chain in reverse.
        using var encryptedStream = encryption.ReadAsPlaintext(ms);
        using var decompressionStream = new DecompressionStream(encryptedStream);
        using var sr = new StreamReader(decompressionStream, EncodingForCompressedText);
        using var tr = new JsonTextReader(sr);

        var serializer = JsonSerializer.CreateDefault(CustomizeSerializerSettings(jsonSerializerSettings));
        return serializer.Deserialize<T>(tr);
    }

    public static JsonSerializerSettings CustomizeSerializerSettings(JsonSerializerSettings original)
    {
        // this value converters encryption loses track of which database connection the data belongs to, but that is fine because the decryption
        // processes don't use the database at all
        var newSerializerSettings = new JsonSerializerSettings(original);

        // These flags record whether a matching converter was replaced, so the plain-text versions
        // are appended only when the settings had none. Example: converters
        // [SensitiveStringConverter, X] end as [plain-text string converter, X, plain-text array
        // converter].
        var sensitiveStringConverted = false;
        var sensitiveStringArrayConverted = false;
        for (var i = 0; i < newSerializerSettings.Converters.Count; i++)
        {
            var converter = newSerializerSettings.Converters[i];
            
            if (converter is SensitiveStringConverter)
            {
                newSerializerSettings.Converters[i] = SensitiveStringAsPlainTextJsonConverter.Instance;
                sensitiveStringConverted = true;
            }
            if (converter is SensitiveStringArrayConverter)
            {
                newSerializerSettings.Converters[i] = SensitiveStringArrayAsPlainTextJsonConverter.Instance;
                sensitiveStringArrayConverted = true;
            }
        }

        if (!sensitiveStringConverted) 
            newSerializerSettings.Converters.Add(SensitiveStringAsPlainTextJsonConverter.Instance);
        if (!sensitiveStringArrayConverted) 
            newSerializerSettings.Converters.Add(SensitiveStringArrayAsPlainTextJsonConverter.Instance);

        return newSerializerSettings;
    }


    class SensitiveStringAsPlainTextJsonConverter : JsonConverter<SensitiveString>
    {
        public static SensitiveStringAsPlainTextJsonConverter Instance { get; } = new();

        public override void WriteJson(JsonWriter writer, SensitiveString? value,
            JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteValue(value.Value);
        }

        public override SensitiveString? ReadJson(JsonReader reader, Type objectType,
            SensitiveString? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A null token, or any non-string token, reads back as a null SensitiveString.
            if (reader.Value is not string s)
                return null;

            return s.ToSensitiveString();
        }
    }

    class SensitiveStringArrayAsPlainTextJsonConverter : JsonConverter<SensitiveStringArray>
    {
        public static SensitiveStringArrayAsPlainTextJsonConverter Instance { get; } = new();

        public override void WriteJson(JsonWriter writer, SensitiveStringArray? value,
            JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartArray();
            // Each element is written as a plain JSON string, giving an ordinary array such as
            // ["a","b"].
            foreach (var v in value.Value)
            {
                writer.WriteValue(v);
            }
            writer.WriteEndArray();
        }

        public override SensitiveStringArray? ReadJson(JsonReader reader, Type objectType,
            SensitiveStringArray? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Reads the array with the calling serializer; a JSON null gives null rather than an
            // empty array.
            var s = serializer.Deserialize<string[]>(reader);
            if (s == null)
                return null;

            return s.ToSensitiveStringArray();
        }
    }
}
