namespace CalvaDor.Extensibility.Mediator;

/// <summary>
/// Handles an event at once, inside the publisher's call: the mediator awaits each handler in turn.
/// </summary>
public interface IHandleEvent<in TEvent>
{
    Task Handle(TEvent @event, CancellationToken cancellationToken);
}
