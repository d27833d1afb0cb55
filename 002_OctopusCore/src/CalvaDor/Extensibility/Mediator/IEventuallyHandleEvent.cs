namespace CalvaDor.Extensibility.Mediator;

/// <summary>
/// Handles an event later, once, on one node: the message bus delivers the published event to the
/// handler outside the publisher's call.
/// </summary>
public interface IEventuallyHandleEvent<in TEvent>
{
    Task Handle(TEvent @event, CancellationToken cancellationToken);
}
