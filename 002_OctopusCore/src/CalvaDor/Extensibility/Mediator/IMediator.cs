using CalvaDor.MessageContracts;

namespace CalvaDor.Extensibility.Mediator;

/// <summary>
/// Sends a command or a request to the one handler registered for its type and hands back that
/// handler's response, streams a broadcast request's responses from every handler registered for
/// its type, and publishes an event to every handler registered for its type
/// (Octopus.Core.Infrastructure.Mediator.AutofacMediator dispatches them).
/// </summary>
public interface IMediator
{
    Task<TResponse> Do<TCommand, TResponse>(ICommand<TCommand, TResponse> command, CancellationToken cancellationToken)
        where TCommand : ICommand<TCommand, TResponse>;

    Task<TResponse> Request<TRequest, TResponse>(IRequest<TRequest, TResponse> request, CancellationToken cancellationToken)
        where TRequest : IRequest<TRequest, TResponse>;

    IAsyncEnumerable<TResponse> BroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, CancellationToken cancellationToken)
        where TRequest : IBroadcastRequest<TRequest, TResponse>;

    Task Publish<TEvent>(TEvent @event, CancellationToken cancellationToken) where TEvent : IEvent;
}
