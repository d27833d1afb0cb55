/*
 * Keeps an in-memory, lock-guarded map from sequence number to MessageBusEvent, bounded both by
 * count and by age. Store adds events and immediately trims the map down to the CacheSize highest
 * sequence numbers. After StartAsync, a background loop removes entries stored more than
 * CacheDuration ago, every ten seconds. StopAsync and Dispose cancel that loop through a shared
 * token source, and Dispose also blocks until the loop has exited. TryGet, Store and the cleanup
 * loop all take the same lock, so they never touch the dictionary at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer;

public class MessageBusEventCache : IMessageBusEventCache, IOctopusHostedService, IDisposable
{
    readonly IClock clock;
    readonly ILogger logger;
    /// <summary>
    /// Each value records when it was stored, and the age-based cleanup uses that time.
    /// </summary>
    readonly Dictionary<long, MessageBusCacheElement> entries = new();
    readonly object locker = new();

    /// <summary>
    /// Shared by StopAsync, Dispose and the worker loop, so cancelling here ends the loop.
    /// </summary>
    readonly CancellationTokenSource cancellationTokenSource;
    Task workerTask;

    public MessageBusEventCache(int cacheSize, Duration cacheDuration, IClock clock, ILogger logger)
    {
        this.clock = clock;
        this.logger = logger;
        CacheSize = cacheSize;
        CacheDuration = cacheDuration;
        cancellationTokenSource = new CancellationTokenSource();
    }

    public int CacheSize { get; }
        
    public Duration CacheDuration { get; }

    public bool TryGet(long sequenceNumber, out MessageBusEvent messageBusEvent)
    {
        lock (locker)
        {
            // On a miss, messageBusEvent is null and the result is false.
            var success = entries.TryGetValue(sequenceNumber, out var e);
            messageBusEvent = e?.MessageBusEvent;
            return success;
        }
    }

    public void Store(params MessageBusEvent[] messageBusEvents)
    {
        lock (locker)
        {
            // A sequence number that is already cached keeps its first event and its original
            // timestamp, so storing it again does not extend its lifetime.
            foreach (var messageBusEvent in messageBusEvents)
            {
                if (!entries.ContainsKey(messageBusEvent.SequenceNumber))
                    entries[messageBusEvent.SequenceNumber] = new MessageBusCacheElement(messageBusEvent.SequenceNumber, clock.GetCurrentInstant(), messageBusEvent);
            }

            // Delete entries - keeping the newest CacheSize entries
            foreach (var sequenceNumber in entries.Keys.OrderByDescending(k => k).Skip(CacheSize).ToArray())
            {
                // With CacheSize 3 and keys 1 to 5, the descending order is 5, 4, 3, 2, 1;
                // skipping 3 removes 2 and 1. A CacheSize of 0 removes every entry.
                entries.Remove(sequenceNumber);
            }
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        if (workerTask != null)
        {
            throw new InvalidOperationException(
                "MessageBusEventCache has already been started. StartAsync should only be called once");
        }

        // Only the start token is passed to Task.Run; the loop itself listens to the class's own
        // token source.
        workerTask = Task.Run(async () => await WorkerTask(cancellationTokenSource.Token), cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await cancellationTokenSource.CancelAsync();
    }

    public void Dispose()
    {
        cancellationTokenSource.Cancel();
        // Blocks until the worker loop has observed the cancellation and returned; this does
        // nothing if the cache was never started.
        workerTask?.GetAwaiter().GetResult();
    }

    async Task WorkerTask(CancellationToken cancellationToken)
    {
        // Clears the ambient activity that flowed in from the caller, so each cleanup activity
        // starts a new trace instead of becoming a child of it.
        Activity.Current = null;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation during this wait throws OperationCanceledException; it is
                // swallowed, and the while condition then ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                using var activity = ActivitySources.MessageBus.StartActivity("MessageBusEventCache", ActivityKind.Internal);
                lock (locker)
                {
                    // With a five-minute CacheDuration, any entry stored more than five minutes
                    // before this pass is removed.
                    var cutoff = clock.GetCurrentInstant() - CacheDuration;
                    foreach (var sequenceNumber in entries.Where(kvp => kvp.Value.AddedAt < cutoff).Select(kvp => kvp.Key).ToArray())
                    {
                        entries.Remove(sequenceNumber);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the loop carries on with the next pass.
                logger.Warning(ex, "{Message}", ex.Message);
            }
        }
    }

    [DebuggerDisplay("SequenceNumber: {SequenceNumber} added at {AddedAt}: {MessageBusEvent.PayloadType}")]
    class MessageBusCacheElement
    {
        public MessageBusCacheElement(long sequenceNumber, Instant addedAt, MessageBusEvent messageBusEvent)
        {
            SequenceNumber = sequenceNumber;
            AddedAt = addedAt;
            MessageBusEvent = messageBusEvent;
        }

        public long SequenceNumber { get; }
        public Instant AddedAt { get; }
        public MessageBusEvent MessageBusEvent { get; }
    }
}
