/*
 * Stores any T in a byte array column by passing the value through the injected
 * JsonGzipCompressor, with the same compressor serving both directions. A null value and a null
 * column map to each other without reaching the compressor.
 */
using System.IO;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.RelationalStorage.Converters;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class CompressedJsonValueConverter<T> : ValueConverter<T, byte[]>
{
    public CompressedJsonValueConverter(JsonGzipCompressor jsonGzipCompressor) : base(x => ConvertTo(x, jsonGzipCompressor), x => ConvertFrom(x, jsonGzipCompressor))
    {
    }

    static byte[]? ConvertTo(T? value, JsonGzipCompressor compressor)
    {
        if (value == null)
            return null;

        // The compressor returns a stream whose ToArray contents become the column bytes.
        using var jsonStream = compressor.Compress(value!);
        return jsonStream.ToArray();
    }

    static T? ConvertFrom(byte[]? value, JsonGzipCompressor compressor)
    {
        if (value == null)
            return default;

        using var jsonStream = new MemoryStream(value);
        // Decompress is given typeof(T) and returns an object, which is cast back to T.
        return (T?)compressor.Decompress(jsonStream, typeof(T));
    }
}
