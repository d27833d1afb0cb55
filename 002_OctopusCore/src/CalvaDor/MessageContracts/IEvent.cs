namespace CalvaDor.MessageContracts;

/// <summary>
/// A message that tells that something has happened. It has no answer and any number of
/// handlers.
/// </summary>
public interface IEvent : NServiceBus.IMessage
{
}
