/*
 * Declares storage for data stream content keyed by file name: writing is asynchronous, while
 * opening is synchronous and may return null.
 */
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Halibut.Queue.Redis.MessageStorage;

namespace CalvaDor.Communications.Tentacle.DataStreamSerialization;

public interface IDataStreamContentRepository
{
    Task Write(string fileName, DataStream dataStream, CancellationToken cancellationToken);
    DataStreamRehydrationData? OpenFileStream(string fileName);
}
