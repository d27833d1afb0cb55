/*
 * Packs a message's data streams for the distributed queue and unpacks them on the receiving side.
 * StoreDataStreams sorts the streams by length and keeps the smaller ones inline as bytes until a
 * size cap is reached. It writes the rest to the content repository, using each stream Id as the
 * file name, and returns the metadata as BSON. RehydrateDataStreams decodes that BSON and gives
 * each rehydrator a stream source, taken either from the inline bytes or from the repository file.
 * Both sides match streams by Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Halibut.Queue.QueuedDataStreams;
using Halibut.Queue.Redis.MessageStorage;
using Octopus.Core.Properties;
using Serilog;

namespace CalvaDor.Communications.Tentacle.DataStreamSerialization;

public class DataStreamStorage : IStoreDataStreamsForDistributedQueues
{
    /// <summary>
    /// Cap on the running total of declared bytes kept inline in metadata. It can be overridden by
    /// an environment variable and defaults to 4 MiB (4,194,304 bytes).
    /// </summary>
    static readonly long MaxBytesToStoreInMetaData = EnvironmentVariables.TryGetOrDefault("OCTOPUS_DATA_STREAM_MAX_METADATA_BYTES", 1024L * 1024L * 4L); // 4 MB
    readonly IDataStreamContentRepository dataStreamContentRepository;
    readonly DataStreamMetadataSerialiser dataStreamMetadataSerialiser;
    readonly ILogger logger;

    public DataStreamStorage(
        IDataStreamContentRepository dataStreamContentRepository,
        DataStreamMetadataSerialiser dataStreamMetadataSerialiser,
        ILogger logger)
    {
        this.dataStreamContentRepository = dataStreamContentRepository;
        this.dataStreamMetadataSerialiser = dataStreamMetadataSerialiser;
        this.logger = logger;
    }

    /// <summary>
    /// Store the data streams in a file and return a representation of those data streams that can be serialized along with the request/response
    /// </summary>
    public async Task<byte[]> StoreDataStreams(IReadOnlyList<DataStream> dataStreams, bool useReceiver, CancellationToken cancellationToken)
    {
        // With no streams the result is an empty array, not serialised empty metadata.
        if (dataStreams.Count == 0)
        {
            return [];
        }

        logger.Debug("Storing {DataStreamCount} data streams with total size {TotalBytes} bytes",
            dataStreams.Count, dataStreams.Sum(d => d.Length));

        var metadata = new DataStreamsMessageMetadata();

        // Smallest first, so as many streams as possible fit under the cap. With the default cap,
        // lengths of 1, 2 and 3 MiB work out as follows: 1 goes inline (total 1), 2 goes inline
        // (1+2=3 < 4), and 3 goes to the file system because 3+3=6 is not below 4.
        var orderedDataStreams = dataStreams.Select(d => d).OrderBy(d => d.Length).ToArray();

        var totalBytesIshStoredInMetadata = 0L;
        var storedInMetadataCount = 0;
        var storedInFileSystemCount = 0;

        foreach (var dataStream in orderedDataStreams)
        {
            // The comparison uses the declared Length and is strict. With the default cap, a lone
            // stream of exactly 4,194,304 bytes is not below it and goes to the file system.
            if (dataStream.Length + totalBytesIshStoredInMetadata < MaxBytesToStoreInMetaData)
            {
                metadata.DataStreamStorageLocation[dataStream.Id] =
                    await DataStreamDataStoredInMetadata.FromDataStream(dataStream, cancellationToken);
                totalBytesIshStoredInMetadata += dataStream.Length;
                storedInMetadataCount++;
                logger.Debug("Stored data stream {DataStreamId} ({DataStreamLength} bytes) in metadata",
                    dataStream.Id, dataStream.Length);
            }
            else
            {
                // The entry is only a marker. The bytes are written under the stream Id as file
                // name, and RehydrateDataStreams opens the file by that same name.
                metadata.DataStreamStorageLocation[dataStream.Id] = new DataStreamDataIsStoredInSharedFileSystem();
                await dataStreamContentRepository.Write(
                    dataStream.Id.ToString(),
                    dataStream,
                    cancellationToken);
                storedInFileSystemCount++;
                logger.Debug("Stored data stream {DataStreamId} ({DataStreamLength} bytes) in file system",
                    dataStream.Id, dataStream.Length);
            }
        }

        logger.Information("Completed storing data streams: {MetadataCount} in metadata ({MetadataBytes} bytes), {FileSystemCount} in file system",
            storedInMetadataCount, totalBytesIshStoredInMetadata, storedInFileSystemCount);

        return dataStreamMetadataSerialiser.SerialiseToBson(metadata);
    }

    /// <summary>
    /// Given a representation of the data streams as stored by StoreDataStreams, this rehydrates those data streams
    /// </summary>
    public async Task RehydrateDataStreams(byte[] dataStreamMetadata,
        List<IRehydrateDataStream> dataStreamRehydrators, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (dataStreamRehydrators.Count == 0)
        {
            return;
        }

        logger.Debug("Rehydrating {DataStreamCount} data streams", dataStreamRehydrators.Count);

        // The BSON must come from StoreDataStreams; it is decoded only when at least one
        // rehydrator exists.
        var metadata = dataStreamMetadataSerialiser.DeserialiseBson(dataStreamMetadata);
        var rehydratedFromMetadataCount = 0;
        var rehydratedFromFileSystemCount = 0;

        foreach (var dataStreamRehydrator in dataStreamRehydrators)
        {
            // The dictionary indexer throws KeyNotFoundException if this rehydrator's Id was not
            // stored.
            var storageData = metadata.DataStreamStorageLocation[dataStreamRehydrator.Id];

            if (storageData is DataStreamDataIsStoredInSharedFileSystem)
            {
                // A factory is passed, so OpenFileStream runs only when the rehydrator calls it,
                // not during this loop.
                dataStreamRehydrator.Rehydrate(() =>
                    dataStreamContentRepository.OpenFileStream(dataStreamRehydrator.Id.ToString()));
                rehydratedFromFileSystemCount++;
                logger.Debug("Rehydrated data stream {DataStreamId} from file system", dataStreamRehydrator.Id);
            }
            else if (storageData is DataStreamDataStoredInMetadata dsdi)
            {
                DataStreamDataStoredInMetadata.RehydrateDataStream(dsdi, dataStreamRehydrator);
                rehydratedFromMetadataCount++;
                logger.Debug("Rehydrated data stream {DataStreamId} from metadata ({DataLength} bytes)",
                    dataStreamRehydrator.Id, dataStreamRehydrator.Length);
            }
            else
            {
                // An unrecognised location type is only logged; that rehydrator receives no
                // source.
                logger.Warning("Unknown storage location type for data stream {DataStreamId}: {StorageLocationType}",
                    dataStreamRehydrator.Id, storageData.GetType().Name);
            }
        }

        logger.Information("Completed rehydrating data streams: {MetadataCount} from metadata, {FileSystemCount} from file system",
            rehydratedFromMetadataCount, rehydratedFromFileSystemCount);
    }
}
