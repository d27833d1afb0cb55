/*
 * Converts a value to and from a byte column for Entity Framework as Zstandard-compressed UTF-8
 * JSON, using the given serializer settings as supplied. Any sensitive-string converters in those
 * settings apply as configured, and there is no encryption layer.
 */
using System.IO;
using System.Text;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using ZstdSharp;

namespace CalvaDor.ExecutionsV2.Persistence;

public class CompressedJsonValueConverter<T>: ValueConverter<T, byte[]>, ICompressedJsonValueConverter
{
    public CompressedJsonValueConverter(JsonSerializerSettings jsonSerializerSettings) : base(
        v => CompressJsonString(jsonSerializerSettings, v),
        v => DeserializeObject(jsonSerializerSettings, v))
    {
    }

    static Encoding EncodingForCompressedText => new UTF8Encoding(false); // DataReader doesn't handle the BOM character

    static byte[] CompressJsonString(JsonSerializerSettings jsonSerializerSettings, T v)
    {
        using var ms = new MemoryStream();
        // Disposing the writer chain at the end of this block flushes the compressed frame into ms
        // before ToArray copies it out.
        using (var compressionStream = new CompressionStream(ms))
        using (var sw = new StreamWriter(compressionStream, EncodingForCompressedText))
        using (var tw = new JsonTextWriter(sw))
        {
            var serializer = JsonSerializer.CreateDefault(jsonSerializerSettings);
            serializer.Serialize(tw, v);
        }

        return ms.ToArray();
    }

    static T? DeserializeObject(JsonSerializerSettings jsonSerializerSettings, byte[] v)
    {
        using var ms = new MemoryStream(v);
        using var decompressionStream = new DecompressionStream(ms);
        using var sr = new StreamReader(decompressionStream, EncodingForCompressedText);
        using var tr = new JsonTextReader(sr);

        var serializer = JsonSerializer.CreateDefault(jsonSerializerSettings);
        return serializer.Deserialize<T>(tr);
    }
}
