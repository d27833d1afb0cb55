/*
 * Converts DataStreamsMessageMetadata to and from BSON with Json.NET. Each serialiser instance
 * builds one settings object lazily and creates a new JsonSerializer from it on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Converters;
using Octopus.Core.RelationalStorage;
using Octopus.TinyTypes.Json;

namespace CalvaDor.Communications.Tentacle.DataStreamSerialization;

public class DataStreamMetadataSerialiser
{
    private readonly Lazy<JsonSerializerSettings> jsonSerializerSettings = CreateJsonSerializerSettings();

    /// <summary>
    /// TypeNameHandling.Auto writes type names where the runtime type differs from the declared
    /// one. This lets the dictionary of interface-typed storage locations deserialise back into the
    /// concrete classes. DateParseHandling.None keeps strings that look like dates as strings.
    /// </summary>
    public static Lazy<JsonSerializerSettings> CreateJsonSerializerSettings()
    {
        return new Lazy<JsonSerializerSettings>(() => new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            TypeNameHandling = TypeNameHandling.Auto,
            Converters = new List<JsonConverter>
            {
                new TinyTypeJsonConverter(),
                new StringEnumConverter()
            },
            ContractResolver = new PrivateMemberContractResolver()
        });
    }

    public byte[] SerialiseToBson(DataStreamsMessageMetadata metadata)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in an inner block so it has flushed into the stream before
        // ToArray reads it.
        using (var writer = new BsonDataWriter(stream))
        {
            var serialiser = JsonSerializer.Create(jsonSerializerSettings.Value);
            serialiser.Serialize(writer, metadata);
        }

        return stream.ToArray();
    }

    public DataStreamsMessageMetadata DeserialiseBson(byte[] bson)
    {
        using var stream = new MemoryStream(bson);
        using var reader = new BsonDataReader(stream);
        var serialiser = JsonSerializer.Create(jsonSerializerSettings.Value);
        return serialiser.Deserialize<DataStreamsMessageMetadata>(reader);
    }
}
