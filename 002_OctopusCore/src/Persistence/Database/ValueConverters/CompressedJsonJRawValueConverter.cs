using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json.Linq;
using Octopus.Core.RelationalStorage.Converters;

namespace Octopus.Core.Persistence.Database.ValueConverters;

// The JRaw json is typically compacted in the context of the entire JSON document rather than being formatted when a JRaw is
// used indirectly, e.g. as a value in JObject. JRaw does not significantly reformat/minify its contents
// when a JRaw is used directly, e.g. when we have a property that is a JRaw. When a JRaw is set in the context
// of the entire document, it is reformatted as required, e.g. if the document is re-formatted or minified the JRaw is also reformatted.
// A converter cannot be used to produce properly formatted JSON for a JRaw as it operates on `JRaw` or `string` and the 
// context of the overall document has been lost by the time this converter is called, so there is no easy way to produce a minified JRaw value. 
// This, we need to be able to properly implement ConvertTo below.
public class CompressedJsonJRawValueConverter : ValueConverter<JRaw, byte[]>
{
    public CompressedJsonJRawValueConverter(JsonGzipCompressor jsonGzipCompressor)
        : base(x => ConvertTo(x, jsonGzipCompressor), x => ConvertFrom(x, jsonGzipCompressor))
    {
    }

    /// <summary>
    /// Always throws: this converter is read-only and any attempt to save a mapped JRaw value fails
    /// here.
    /// </summary>
    static byte[] ConvertTo(JRaw _, JsonGzipCompressor __)
    {
        throw new NotImplementedException("This converter is only used for reading, we cannot write ArchivableEvent back to the database");
    }

    static JRaw ConvertFrom(byte[]? value, JsonGzipCompressor jsonGzipCompressor)
    {
        // A database null maps to a null JRaw despite the non-nullable return type.
        if (value == null)
            return null!;

        using var jsonStream = new MemoryStream(value);
        return jsonGzipCompressor.DecompressRaw(jsonStream);
    }
}
