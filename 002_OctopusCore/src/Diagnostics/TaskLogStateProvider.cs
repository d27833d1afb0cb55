/*
 * Keeps task log and child context states in one list guarded by a single lock, and finds them by
 * linear search. Task log states are looked up by correlation id and child context states by state
 * id. The IsChildContextState filter keeps the two lookups from matching each other's entries.
 * Get-or-create returns any existing entry, the two Create methods throw ArgumentException on a
 * duplicate, and GetForChildContext throws when the id is not registered.
 */
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;

namespace Octopus.Core.Diagnostics;

public class TaskLogStateProvider : ITaskLogStateProvider
{
    private readonly object taskLogStatesLock;
    private readonly List<TaskLogState> taskLogStates;

    /// <summary>
    /// The supplied list is used directly, not copied, so states added here appear in the caller's
    /// list too.
    /// </summary>
    public TaskLogStateProvider(List<TaskLogState> taskLogStates)
    {
        taskLogStatesLock = new object();
        this.taskLogStates = taskLogStates;
    }

    public TaskLogStateProvider() : this(new List<TaskLogState>())
    {
    }

    public TaskLogState GetOrCreateForTaskLog(CorrelationId correlationId)
    {
        lock (taskLogStatesLock)
        {
            var existing = GetTaskLogStateForTaskLog(correlationId);
            if (existing == null)
            {
                existing = TaskLogState.CreateForTaskLog(correlationId);
                taskLogStates.Add(existing);
            }

            return existing;
        }
    }

    /// <summary>
    /// The state is built and seeded outside the lock. The duplicate check and the add share one
    /// lock, so two concurrent calls for the same id cannot both add a state; the second one
    /// throws.
    /// </summary>
    public TaskLogState CreateForTaskLog(CorrelationId correlationId, string[] sensitiveValues)
    {
        var state = TaskLogState.CreateForTaskLog(correlationId);
        state.SetSensitiveValues(sensitiveValues);

        lock (taskLogStatesLock)
        {
            if (GetTaskLogStateForTaskLog(correlationId) != null)
                throw new ArgumentException($"Sensitive value state for correlation id {correlationId} already exists.");
            taskLogStates.Add(state);
        }

        return state;
    }

    public TaskLogState GetForChildContext(TaskLogStateId taskLogStateId)
    {
        lock (taskLogStatesLock)
        {
            var taskLogState = GetTaskLogStateForChildContext(taskLogStateId);

            if (taskLogState == null)
            {
                throw new ArgumentException($"Sensitive value state for id {taskLogStateId} was not found.");
            }

            return taskLogState;
        }
    }

    /// <summary>
    /// Same pattern as CreateForTaskLog, but duplicates are detected by state id among child
    /// context entries only.
    /// </summary>
    public TaskLogState CreateForChildContext(TaskLogStateId taskLogStateId, CorrelationId correlationId, string[] sensitiveValues)
    {
        var state = TaskLogState.CreateForChildContext(taskLogStateId, correlationId);
        state.SetSensitiveValues(sensitiveValues);

        lock (taskLogStatesLock)
        {
            if (GetTaskLogStateForChildContext(taskLogStateId) != null)
                throw new ArgumentException($"Sensitive value state for id {taskLogStateId} already exists.");
            taskLogStates.Add(state);
        }

        return state;
    }

    /// <summary>
    /// Both lookups return null when nothing matches, and the public methods turn that null into
    /// creation or an exception. Callers must hold the lock.
    /// </summary>
    private TaskLogState GetTaskLogStateForTaskLog(CorrelationId correlationId)
    {
        return taskLogStates.FirstOrDefault(t => t.CorrelationId == correlationId && !t.IsChildContextState);
    }

    private TaskLogState GetTaskLogStateForChildContext(TaskLogStateId taskLogStateId)
    {
        return taskLogStates.FirstOrDefault(t => t.Id == taskLogStateId && t.IsChildContextState);
    }
}
