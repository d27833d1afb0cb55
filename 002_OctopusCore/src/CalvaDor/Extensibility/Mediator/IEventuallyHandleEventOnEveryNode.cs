namespace CalvaDor.Extensibility.Mediator;

/// <summary>
/// Handles an event later on every node of the cluster: the message bus delivers the published
/// event to this handler on each node.
/// </summary>
public interface IEventuallyHandleEventOnEveryNode<in TEvent>
{
    Task Handle(TEvent @event, CancellationToken cancellationToken);
}
