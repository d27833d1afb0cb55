/*
 * Holds a data stream's full contents as a byte array so they can travel inside the serialised
 * metadata. FromDataStream reads the stream into memory. RehydrateDataStream gives the rehydrator
 * a factory that wraps the same array in a new MemoryStream each time it is called.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Halibut.Queue.Redis.MessageStorage;

namespace CalvaDor.Communications.Tentacle.DataStreamSerialization;

public class DataStreamDataStoredInMetadata : IKnowWhereTheDataStreamDataIsStored
{
    public DataStreamDataStoredInMetadata(byte[] data)
    {
        Data = data;
    }

    public byte[] Data { get; }

    public static async Task<DataStreamDataStoredInMetadata> FromDataStream(DataStream dataStream, CancellationToken cancellationToken)
    {
        return new DataStreamDataStoredInMetadata(await dataStream.ToBytes(cancellationToken));
    }

    public static void RehydrateDataStream(DataStreamDataStoredInMetadata dataStoredInMetadata, IRehydrateDataStream dataStream)
    {
        var bytes = dataStoredInMetadata.Data;
        dataStream.Rehydrate(() => new DataStreamRehydrationData(new MemoryStream(bytes)));
    }
}
