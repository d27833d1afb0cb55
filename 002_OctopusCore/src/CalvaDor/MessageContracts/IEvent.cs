namespace CalvaDor.MessageContracts;

/// <summary>
/// A message that tells that something has happened. It has no answer and any number of
/// handlers. It is a bus event too: the program's service-bus events are published and handled
/// through the bus as NServiceBus events and messages.
/// </summary>
public interface IEvent : NServiceBus.IEvent
{
}
