/*
 * Turns objects into gzip-compressed JSON held in pooled memory streams and back again. The JSON
 * text is encoded as little-endian UTF-16 without a byte order mark before compression, and the
 * same encoding is used when reading, so Decompress and DecompressRaw expect data laid out the way
 * Compress writes it. The serializer settings embed simple assembly-qualified type names where a
 * value's type differs from its declared type, so polymorphic members keep their concrete types
 * across a round trip.
 */
using System;
using System.IO;
using Microsoft.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Buffers;
using System.IO.Compression;
using System.Text;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class JsonGzipCompressor
    {
        const int BufferSize = 16 * 1024;

        /// <summary>
        /// A single static manager is shared by all instances, so pooled buffers are reused across
        /// calls.
        /// </summary>
        static readonly RecyclableMemoryStreamManager StreamManager = new RecyclableMemoryStreamManager();

        public JsonGzipCompressor()
        {
            SerializerSettings = new JsonSerializerSettings()
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                TypeNameAssemblyFormatHandling = Newtonsoft.Json.TypeNameAssemblyFormatHandling.Simple
            };
        }

        static Encoding EncodingForCompressedText =>
            //UTF16 rather than UTF8 for a more compact representation in the DB on sql server
            new UnicodeEncoding(bigEndian: false, byteOrderMark: false);

        public JsonSerializerSettings SerializerSettings { get; set; }

        public MemoryStream Compress(object input)
        {
            var returnVal = StreamManager.GetStream();
            // leaveOpen is true, so disposing the gzip stream at the end of the using block writes
            // the gzip trailer without closing the stream that is returned.
            using (var z = new GZipStream(returnVal, CompressionLevel.Optimal, true))
            using (var bufferedText = new BufferedStream(z, BufferSize))
            using (var sw = new StreamWriter(bufferedText, EncodingForCompressedText))
            {
                var serializer = JsonSerializer.Create(SerializerSettings);
                serializer.Serialize(sw, input);
            }
            
            // Return the stream positioned at the start
            returnVal.Seek(0, SeekOrigin.Begin);
            // The caller receives ownership of the pooled stream and disposes it to return its
            // buffers.
            return returnVal;
        }

        /// <summary>
        /// Returns null when the stored JSON is the literal null. The gzip stream does not leave
        /// the input open, so disposing it also closes the input stream.
        /// </summary>
        public object? Decompress(Stream input, Type type)
        {
            using (var z = new GZipStream(input, CompressionMode.Decompress))
            using (var sr = new StreamReader(z, EncodingForCompressedText, false, 2048))
            using (var jsonReader = new JsonTextReader(sr))
            {
                var serializer = JsonSerializer.Create(SerializerSettings);
                return serializer.Deserialize(jsonReader, type);
            }
        }

        /// <summary>
        /// Returns the decompressed JSON text without parsing it, wrapped as JRaw so it can be
        /// written out verbatim.
        /// </summary>
        public JRaw DecompressRaw(Stream input)
        {
            using (var z = new GZipStream(input, CompressionMode.Decompress))
            using (var sr = new StreamReader(z, EncodingForCompressedText, false, 2048))
            {
                return new JRaw(sr.ReadToEnd());
            }
        }
    }
}
