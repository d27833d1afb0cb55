/*
 * A synchronized storage session that holds no state and does no work, so the one shared Instance
 * can be handed out repeatedly.
 */
using System.Threading.Tasks;
using NServiceBus.Extensibility;
using NServiceBus.Outbox;
using NServiceBus.Persistence;
using NServiceBus.Transport;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

sealed class NoOpCompletableSynchronizedStorageSession : CompletableSynchronizedStorageSession
{
    public static readonly CompletableSynchronizedStorageSession Instance = new NoOpCompletableSynchronizedStorageSession();

    /// <summary>
    /// Opening against an outbox transaction reports success, while opening against a transport
    /// transaction returns false. Open, CompleteAsync and Dispose all do nothing.
    /// </summary>
    public ValueTask<bool> TryOpen(OutboxTransaction transaction, ContextBag context, CancellationToken cancellationToken = new CancellationToken()) => new(true);
    public ValueTask<bool> TryOpen(TransportTransaction transportTransaction, ContextBag context, CancellationToken cancellationToken = new CancellationToken())
        => new(false);
    public Task Open(ContextBag context, CancellationToken cancellationToken = new CancellationToken()) => Task.CompletedTask;
    public Task CompleteAsync() => Task.CompletedTask;
    public void Dispose() { }
}
