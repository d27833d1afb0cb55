namespace CalvaDor.Extensibility.Mediator;

/// <summary>
/// One of the handlers of a broadcast request: the mediator runs each registered handler in turn
/// and streams every response each one yields.
/// </summary>
public interface IHandleBroadcastRequest<in TRequest, out TResponse>
{
    IAsyncEnumerable<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}
