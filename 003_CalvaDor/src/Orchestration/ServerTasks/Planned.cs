using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks;

/// <summary>
/// Makes planned work items, each with the task log block its work writes to.
/// </summary>
public static class Planned
{
    /// <summary>
    /// A work item that writes to the given log, opened by the caller.
    /// </summary>
    public static Planned<T> Create<T>(T workItem, string name, ITaskLog taskLog)
        => new(workItem, name, taskLog);

    /// <summary>
    /// A work item with a block of its own under <paramref name="parentTaskLog"/>, opened now.
    /// </summary>
    public static Planned<T> CreateBlock<T>(T workItem, string name, ITaskLog parentTaskLog, ITaskLogFactory taskLogFactory)
        => new(workItem, name, taskLogFactory.CreateBlock(parentTaskLog, name));

    /// <summary>
    /// A work item with a block of its own under <paramref name="parentTaskLog"/>, planned to run later.
    /// </summary>
    public static Planned<T> CreateFutureBlock<T>(T workItem, string name, ITaskLog parentTaskLog, ITaskLogFactory taskLogFactory)
        => new(workItem, name, taskLogFactory.PlanFutureBlock(parentTaskLog, name));
}

/// <summary>
/// One work item of a parallel run, with its name and the log block its work writes to.
/// </summary>
public class Planned<T>
{
    public Planned(T workItem, string name, ITaskLog taskLog)
    {
        WorkItem = workItem;
        Name = name;
        TaskLog = taskLog;
    }

    public T WorkItem { get; }
    public string Name { get; }
    public ITaskLog TaskLog { get; }

    /// <summary>
    /// The correlation id of the item's log block.
    /// </summary>
    public CorrelationId CorrelationId => new(TaskLog.CorrelationId);

    public override string ToString() => Name;
}
