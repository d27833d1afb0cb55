using System.Collections.Generic;
using NServiceBus;

namespace CalvaDor.ExecutionsV2;

/// <summary>
/// An executions aggregate root: the messages it raised wait here until the unit of work that
/// changed it commits, and are then cleared so none is sent twice.
/// </summary>
public interface IAggregate
{
    IReadOnlyCollection<IMessage> Messages { get; }
    void ClearMessages();
}

/// <summary>
/// An aggregate root loaded and tracked by its id.
/// </summary>
public interface IAggregate<out TId> : IAggregate
{
    TId Id { get; }
}
