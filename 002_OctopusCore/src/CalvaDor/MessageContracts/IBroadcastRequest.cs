namespace CalvaDor.MessageContracts;

/// <summary>
/// A message that only reads, answered by every handler registered for its type; each handler
/// streams its <typeparamref name="TResponse"/>s. The request names itself as the first argument,
/// as a command or a request does.
/// </summary>
public interface IBroadcastRequest<TRequest, TResponse>
{
}
