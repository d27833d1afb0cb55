// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
// The Redis side of the pending-request queue. RedisFacade is real: it reads through StackExchange.Redis and reports
// connection faults to its observer. The queue that carries requests to agents between nodes is not rebuilt (a
// server that commands other machines): the queues made here keep requests in-process.
using Halibut.Diagnostics;
using Halibut.Queue;
using Halibut.Queue.QueuedDataStreams;
using Halibut.Queue.Redis.MessageStorage;
using Halibut.Queue.Redis.RedisDataLossDetection;
using Halibut.ServiceModel;
using StackExchange.Redis;

namespace Halibut.Queue.Redis.RedisHelpers
{
    /// <summary>Hears about the Redis connection and failed operations.</summary>
    public interface IRedisFacadeObserver
    {
        void OnRedisConnectionFailed(string endPoint, ConnectionFailureType failureType, Exception exception);
        void OnRedisServerRepliedWithAnErrorMessage(string endPoint, string message);
        void OnRedisConnectionRestored(string endPoint);
        void OnRedisOperationFailed(Exception exception, bool willRetry);
    }

    /// <summary>
    /// One connection to Redis (made on first use), under a key prefix. A failed operation is tried up to
    /// three times, a second apart; each failure is told to the observer.
    /// </summary>
    public class RedisFacade : IAsyncDisposable, IDisposable
    {
        const int Attempts = 3;
        static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

        readonly ConfigurationOptions configuration;
        readonly string keyPrefix;
        readonly ILog log;
        readonly IRedisFacadeObserver observer;
        readonly SemaphoreSlim connecting = new(1, 1);
        ConnectionMultiplexer connection;

        public RedisFacade(string connectionString, string keyPrefix, ILog log, IRedisFacadeObserver observer)
        {
            // a connection string that cannot be read fails here, before any connection is tried
            configuration = ConfigurationOptions.Parse(connectionString ?? "");
            this.keyPrefix = keyPrefix;
            this.log = log;
            this.observer = observer;
        }

        string Key(string key) => string.IsNullOrEmpty(keyPrefix) ? key : keyPrefix + ":" + key;

        async Task<IDatabase> Database()
        {
            if (connection != null) return connection.GetDatabase();
            await connecting.WaitAsync();
            try
            {
                if (connection == null)
                {
                    var made = await ConnectionMultiplexer.ConnectAsync(configuration);
                    made.ConnectionFailed += (_, e) => observer?.OnRedisConnectionFailed(e.EndPoint?.ToString(), e.FailureType, e.Exception);
                    made.ErrorMessage += (_, e) => observer?.OnRedisServerRepliedWithAnErrorMessage(e.EndPoint?.ToString(), e.Message);
                    made.ConnectionRestored += (_, e) => observer?.OnRedisConnectionRestored(e.EndPoint?.ToString());
                    connection = made;
                }

                return connection.GetDatabase();
            }
            finally
            {
                connecting.Release();
            }
        }

        async Task<T> Execute<T>(Func<IDatabase, Task<T>> operation, CancellationToken cancellationToken)
        {
            for (var attempt = 1; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await operation(await Database()).WaitAsync(cancellationToken);
                }
                catch (Exception ex) when (ex is RedisException or TimeoutException && !cancellationToken.IsCancellationRequested)
                {
                    var willRetry = attempt < Attempts;
                    observer?.OnRedisOperationFailed(ex, willRetry);
                    log?.WriteException(EventType.Error, "Redis operation failed (attempt {0} of {1})", ex, attempt, Attempts);
                    if (!willRetry) throw;
                    await Task.Delay(RetryDelay, cancellationToken);
                }
            }
        }

        /// <summary>The string stored under the key, or null when there is none.</summary>
        public Task<string> GetString(string key, CancellationToken cancellationToken)
            => Execute(async db => (string)await db.StringGetAsync(Key(key)), cancellationToken);

        public async ValueTask DisposeAsync()
        {
            if (connection != null) await connection.DisposeAsync();
            connecting.Dispose();
        }

        public void Dispose()
        {
            connection?.Dispose();
            connecting.Dispose();
        }
    }

    /// <summary>The transport of the distributed queue, over one Redis facade.</summary>
    public class HalibutRedisTransport
    {
        public HalibutRedisTransport(RedisFacade facade)
        {
            Facade = facade;
        }

        public RedisFacade Facade { get; }
    }

    /// <summary>
    /// Makes the pending-request queue of each polling end point, wrapped by the decorator given. The queues
    /// keep their requests in this process (see the top of this file).
    /// </summary>
    public class RedisPendingRequestQueueFactory : IPendingRequestQueueFactory
    {
        readonly HalibutTimeoutsAndLimits halibutTimeoutsAndLimits;
        readonly Func<IPendingRequestQueue, IPendingRequestQueue> decorate;

        public RedisPendingRequestQueueFactory(QueueMessageSerializer messageSerializer, IStoreDataStreamsForDistributedQueues dataStreamStorage,
            IWatchForRedisLosingAllItsData watchForRedisLosingAllItsData, HalibutRedisTransport halibutRedisTransport, HalibutTimeoutsAndLimits halibutTimeoutsAndLimits,
            ILogFactory logFactory, IMessageSerialiserAndDataStreamStorageExceptionObserver exceptionObserver, Func<IPendingRequestQueue, IPendingRequestQueue> decorate)
        {
            this.halibutTimeoutsAndLimits = halibutTimeoutsAndLimits ?? HalibutTimeoutsAndLimits.RecommendedValues();
            this.decorate = decorate ?? (q => q);
        }

        public IPendingRequestQueue CreateQueue(Uri endpoint) => decorate(new PendingRequestQueue(halibutTimeoutsAndLimits.PollingRequestQueueTimeout));
    }
}

namespace Halibut.Queue.Redis.RedisDataLossDetection
{
    using Halibut.Queue.Redis.RedisHelpers;

    /// <summary>Watches whether Redis has lost all its data (a restart without persistence), which strands queued requests.</summary>
    public interface IWatchForRedisLosingAllItsData
    {
    }

    public class WatchForRedisLosingAllItsData : IWatchForRedisLosingAllItsData
    {
        public WatchForRedisLosingAllItsData(RedisFacade redisFacade, ILog log)
        {
            RedisFacade = redisFacade;
            Log = log;
        }

        public RedisFacade RedisFacade { get; }
        public ILog Log { get; }
    }
}
