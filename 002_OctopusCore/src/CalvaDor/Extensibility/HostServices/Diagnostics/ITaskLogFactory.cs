using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;

namespace CalvaDor.Extensibility.HostServices.Diagnostics;

/// <summary>
/// Creates and finds the task logs that are active, by correlation id, and opens the blocks that
/// structure a task's log.
/// </summary>
public interface ITaskLogFactory
{
    /// <summary>
    /// The active log with this correlation id; throws when there is none.
    /// </summary>
    ITaskLog Get(CorrelationId correlationId);

    /// <summary>
    /// The log with this correlation id, made when it is not active yet.
    /// </summary>
    ITaskLog Create(CorrelationId correlationId);

    /// <summary>
    /// A child context of the active log with this correlation id, with the masking state kept under
    /// <paramref name="childTaskLogStateId"/>.
    /// </summary>
    IChildContextTaskLog GetChildContext(CorrelationId correlationId, TaskLogStateId childTaskLogStateId);

    ITaskLog CreateBlock(ITaskLog taskLog, string messageText);

    ITaskLog CreateBlock(ITaskLog taskLog, string messageFormat, params object[] args);

    /// <summary>
    /// A block that groups the blocks planned under it.
    /// </summary>
    ITaskLog PlanGroupedBlock(ITaskLog taskLog, string messageText);

    /// <summary>
    /// A block for work that is planned to run later.
    /// </summary>
    ITaskLog PlanFutureBlock(ITaskLog taskLog, string messageText);

    ITaskLog PlanFutureBlock(ITaskLog taskLog, string messageFormat, params object[] args);

    /// <summary>
    /// Writes the end of the log and forgets it.
    /// </summary>
    void Finish(ITaskLog taskLog);

    /// <summary>
    /// The values masked in the log with this correlation id.
    /// </summary>
    SensitiveStringArray GetSensitiveValues(CorrelationId logCorrelationId);
}
