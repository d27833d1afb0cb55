// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
// The parts of the distributed pending-request queue that the program supplies or builds: message stream wrappers,
// the storage of data streams sent with queued messages, and the observers of its faults.
using Halibut.Queue.MessageStreamWrapping;

namespace Halibut.Queue.MessageStreamWrapping
{
    /// <summary>Wraps the stream a queued message is written to and read from (compression, encryption).</summary>
    public interface IMessageStreamWrapper
    {
        Stream WrapMessageSerialisationStream(Stream stream);
        Stream WrapMessageDeserialisationStream(Stream stream);
    }

    /// <summary>The wrappers, in the order they are applied to a message's stream.</summary>
    public class MessageStreamWrappers
    {
        public MessageStreamWrappers(IEnumerable<IMessageStreamWrapper> wrappers)
        {
            Wrappers = (wrappers ?? Enumerable.Empty<IMessageStreamWrapper>()).ToList();
        }

        public IReadOnlyList<IMessageStreamWrapper> Wrappers { get; }
    }
}

namespace Halibut.Queue
{
    /// <summary>Writes and reads the messages of the distributed queue, through the stream wrappers.</summary>
    public class QueueMessageSerializer
    {
        public QueueMessageSerializer(MessageStreamWrappers messageStreamWrappers)
        {
            MessageStreamWrappers = messageStreamWrappers ?? new MessageStreamWrappers(null);
        }

        public MessageStreamWrappers MessageStreamWrappers { get; }
    }
}

namespace Halibut.Queue.Redis.MessageStorage
{
    /// <summary>The content of a data stream read back, and what to do once it has been read.</summary>
    public class DataStreamRehydrationData : IAsyncDisposable
    {
        readonly IAsyncDisposable afterRead;

        public DataStreamRehydrationData(Stream data, IAsyncDisposable afterRead = null)
        {
            Data = data;
            this.afterRead = afterRead;
        }

        public Stream Data { get; }

        public async ValueTask DisposeAsync()
        {
            await Data.DisposeAsync();
            if (afterRead != null) await afterRead.DisposeAsync();
        }
    }

    /// <summary>A data stream of a queued message whose content is filled in on reading.</summary>
    public interface IRehydrateDataStream
    {
        Guid Id { get; }
        long Length { get; }
        void Rehydrate(Func<DataStreamRehydrationData> dataStreamRehydrationDataSupplier);
    }

    public interface IMessageSerialiserAndDataStreamStorageExceptionObserver
    {
        void OnException(Exception exception, string methodName);
    }
}

namespace Halibut.Queue.QueuedDataStreams
{
    using Halibut.Queue.Redis.MessageStorage;

    /// <summary>Keeps the data streams of queued messages where every node can read them.</summary>
    public interface IStoreDataStreamsForDistributedQueues
    {
        Task<byte[]> StoreDataStreams(IReadOnlyList<DataStream> dataStreams, bool useReceiver, CancellationToken cancellationToken);
        Task RehydrateDataStreams(byte[] dataStreamMetadata, List<IRehydrateDataStream> dataStreamRehydrators, CancellationToken cancellationToken);
    }
}

namespace Halibut
{
    /// <summary>Runs the function given when disposed (once).</summary>
    public class FuncAsyncDisposable : IAsyncDisposable
    {
        Func<Task> dispose;

        public FuncAsyncDisposable(Func<Task> dispose)
        {
            this.dispose = dispose;
        }

        public async ValueTask DisposeAsync()
        {
            var run = Interlocked.Exchange(ref dispose, null);
            if (run != null) await run();
        }
    }
}
