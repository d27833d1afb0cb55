/*
 * Holds the masker state for either a task log or a child context, and IsChildContextState tells
 * the two apart. Only the two factory methods construct it. A task log state gets a newly
 * constructed TaskLogStateId, while a child context state takes the id supplied and is looked up
 * by it. Deep cloning and equality are produced from the two attributes.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;
using Octopus.Shared.Diagnostics.ExecutionsV2;

namespace Octopus.Core.Diagnostics;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class TaskLogState : IDeepCloneable<TaskLogState>, IEquatable<TaskLogState>
{
    public SensitiveValueMaskerState<WriteEventArgs> SensitiveValueMaskerState { get; private set; } = new();

    private TaskLogState(TaskLogStateId id, CorrelationId correlationId, bool isChildContextState)
    {
        Id = id;
        CorrelationId = correlationId;
        IsChildContextState = isChildContextState;
    }

    public TaskLogStateId Id { get; private set; }
    public CorrelationId CorrelationId { get; private set; }
    public bool IsChildContextState { get; private set; }

    public static TaskLogState CreateForTaskLog(CorrelationId correlationId)
    {
        return new TaskLogState(new TaskLogStateId(), correlationId, false);
    }

    public static TaskLogState CreateForChildContext(TaskLogStateId id, CorrelationId correlationId)
    {
        return new TaskLogState(id, correlationId, true);
    }

    /// <summary>
    /// Replaces the masker's sensitive values rather than adding to them.
    /// </summary>
    public void SetSensitiveValues(string[] sensitiveValues)
    {
        SensitiveValueMaskerState.SensitiveValues = sensitiveValues.ToSensitiveStringArray();
    }
}
