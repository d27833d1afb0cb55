/*
 * Wraps another mediator so that commands, requests and broadcast requests pass straight through
 * to it, while published events are also forwarded to a message bus. Publish lets the inner
 * mediator dispatch the event first, then tags it with the current correlation id, sends it to the
 * bus and logs the send.
 */
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.MessageBus;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using Serilog;
using System.Runtime.CompilerServices;

namespace Octopus.Core.Infrastructure.Mediator.Decorators;

public class MessageBusSiphoningDecorator : IMediator
{
    private readonly IMediator inner;
    private readonly IMessageBus messageBus;
    private readonly ICorrelationIdProvider correlationIdProvider;
    private readonly ILogger logger;

    public MessageBusSiphoningDecorator(
        IMediator inner,
        IMessageBus messageBus,
        ICorrelationIdProvider correlationIdProvider,
        ILogger logger)
    {
        this.inner = inner;
        this.messageBus = messageBus;
        this.correlationIdProvider = correlationIdProvider;
        this.logger = logger;
    }

    public async Task<TResponse> Do<TCommand, TResponse>(ICommand<TCommand, TResponse> command, CancellationToken cancellationToken)
        where TCommand : ICommand<TCommand, TResponse>
    {
        return await inner.Do(command, cancellationToken);
    }

    public async Task<TResponse> Request<TRequest, TResponse>(IRequest<TRequest, TResponse> request, CancellationToken cancellationToken)
        where TRequest : IRequest<TRequest, TResponse>
    {
        return await inner.Request(request, cancellationToken);
    }

    /// <summary>
    /// Re-yields each inner response as it arrives, and the attribute lets a token given through
    /// WithCancellation reach the inner stream.
    /// </summary>
    public async IAsyncEnumerable<TResponse> BroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, [EnumeratorCancellation] CancellationToken cancellationToken)
        where TRequest : IBroadcastRequest<TRequest, TResponse>
    {
        await foreach (var broadcastRequest in inner.BroadcastRequest(request, cancellationToken))
        {
            yield return broadcastRequest;
        }
    }
    
    public async Task Publish<TEvent>(TEvent @event, CancellationToken cancellationToken)
        where TEvent : IEvent
    {
        // The bus send waits for local dispatch, so if the inner publish throws, the event never
        // reaches the bus.
        await inner.Publish(@event, cancellationToken);
        
        var correlationId = correlationIdProvider.CorrelationId.Value;
        
        // The key is the string "CorrelationId", produced by nameof.
        var metadata = new Dictionary<string, object>
        {
            { nameof(CorrelationId), correlationId }
        };

        await messageBus.Publish(@event, metadata, cancellationToken);
        
        // Logs the runtime type name, so an event passed as a base type is reported by its
        // concrete class.
        logger.Verbose("Published {EventType} with {CorrelationId}", @event.GetType().Name, correlationId);
    }
}
