/*
 * Holds the domain events raised as a ServerTask changes state, a status message type, and the
 * weight type with its preset values. Each event wraps the ServerTask and maps it, through
 * ToApiEvent, to a public API event. Most of these API events carry only the task id, converted
 * with ToServerTaskId, rather than the task itself. ServerTaskWeight is an integer tiny type with
 * arithmetic operators. TaskWeights supplies named starting values for it.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.ServerTasks;

/// <summary>
/// Plain settable holder with no validation, so Title and Message may stay null.
/// </summary>
public class ServerTaskStatusMessage
{
    public string? Title { get; set; }
    public string? Message { get; set; }
    public ServerTaskMessageCategory Category { get; set; }
}

public class ServerTaskQueuedDomainEvent(ServerTask serverTask) : IDomainEvent, IMapToApiEvent
{
    [Required] public ServerTask ServerTask { get; } = serverTask;

    /// <summary>
    /// Only the id is put into the API event; other task data stays on the domain side.
    /// </summary>
    public IEvent ToApiEvent()
    {
        return new ServerTaskQueuedEvent(ServerTask.Id.ToServerTaskId());
    }
}

/// <summary>
/// A resume is published as ServerTaskStartedEvent, the same contract ServerTaskStartedDomainEvent
/// uses, so consumers see both as a start.
/// </summary>
public class ServerTaskResumedDomainEvent(ServerTask serverTask) : IDomainEvent, IMapToApiEvent
{
    public ServerTask ServerTask { get; } = serverTask;

    public IEvent ToApiEvent()
    {
        return new ServerTaskStartedEvent(ServerTask.Id.ToServerTaskId());
    }
}

public class ServerTaskStartedDomainEvent(ServerTask serverTask) : IDomainEvent, IMapToApiEvent
{
    public ServerTask ServerTask { get; } = serverTask;

    public IEvent ToApiEvent()
    {
        return new ServerTaskStartedEvent(ServerTask.Id.ToServerTaskId());
    }
}

public class ServerTaskCancellingDomainEvent(ServerTask serverTask) : IDomainEvent, IMapToApiEvent
{
    [Required] public ServerTask ServerTask { get; } = serverTask;

    public IEvent ToApiEvent()
    {
        return new ServerTaskCancellingEvent(ServerTask.Id.ToServerTaskId());
    }
}

public class ServerTaskCancelledDomainEvent(ServerTask serverTask) : IDomainEvent, IMapToApiEvent
{
    [Required] public ServerTask ServerTask { get; } = serverTask;

    public IEvent ToApiEvent()
    {
        return new ServerTaskCancelledEvent(ServerTask.Id.ToServerTaskId());
    }
}

public class ServerTaskSucceededDomainEvent(ServerTask serverTask) : IDomainEvent, IMapToApiEvent
{
    [Required] public ServerTask ServerTask { get; } = serverTask;

    public IEvent ToApiEvent()
    {
        return new ServerTaskSucceededEvent(ServerTask.Id.ToServerTaskId());
    }
}

public class ServerTaskFailedDomainEvent(ServerTask serverTask) : IDomainEvent, IMapToApiEvent
{
    [Required] public ServerTask ServerTask { get; } = serverTask;

    public IEvent ToApiEvent()
    {
        return new ServerTaskFailedEvent(ServerTask.Id.ToServerTaskId());
    }
}

public class ServerTaskRequeuedDomainEvent(ServerTask serverTask) : IDomainEvent, IMapToApiEvent
{
    [Required] public ServerTask ServerTask { get; } = serverTask;

    public IEvent ToApiEvent()
    {
        return new ServerTaskRequeuedEvent(ServerTask.Id.ToServerTaskId());
    }
}

public class ServerTaskTimedOutDomainEvent(ServerTask serverTask) : IDomainEvent, IMapToApiEvent
{
    public ServerTask ServerTask { get; } = serverTask;

    public IEvent ToApiEvent()
    {
        return new ServerTaskTimedOutEvent(ServerTask.Id.ToServerTaskId());
    }
}

/// <summary>
/// Unlike the other events, passes ServerTask.Id unconverted, together with the free-text reason,
/// to the API event.
/// </summary>
public class TaskMarkedAsNewStateDomainEvent(ServerTask serverTask, string reason) : IDomainEvent, IMapToApiEvent
{
    public ServerTask ServerTask { get; } = serverTask;

    public string Reason { get; } = reason;

    public IEvent ToApiEvent()
    {
        return new TaskMarkedAsNewStateStateEvent(ServerTask.Id, Reason);
    }
}

/// <summary>
/// Every operator builds a new instance from the summed or subtracted Value and leaves both
/// operands unchanged.
/// </summary>
public class ServerTaskWeight(int value) : IntTinyType(value)
{
    public static ServerTaskWeight operator +(ServerTaskWeight a, ServerTaskWeight b)
        => new ServerTaskWeight(a.Value + b.Value);

    public static ServerTaskWeight operator -(ServerTaskWeight a, ServerTaskWeight b)
        => new ServerTaskWeight(a.Value - b.Value);

    /// <summary>
    /// Adds a raw integer: ChildTask + 200 gives a weight of 600, the same value as PriorityTask.
    /// </summary>
    public static ServerTaskWeight operator +(ServerTaskWeight a, int b) => new ServerTaskWeight(a.Value + b);

    public static ServerTaskWeight operator -(ServerTaskWeight a, int b) => new ServerTaskWeight(a.Value - b);
}

/// <summary>
/// Normal is 0. MoveToTopTask at 2000 is larger than ChildTask and PriorityTask added together (400
/// + 600 = 1000).
/// </summary>
public class TaskWeights
{
    public static ServerTaskWeight Normal = new ServerTaskWeight(0);
    public static ServerTaskWeight ChildTask = new ServerTaskWeight(400);
    public static ServerTaskWeight PriorityTask = new ServerTaskWeight(600);
    public static ServerTaskWeight MoveToTopTask = new ServerTaskWeight(2000);
}
