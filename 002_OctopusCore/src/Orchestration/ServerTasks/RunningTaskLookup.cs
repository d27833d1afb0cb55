/*
 * Keeps a thread-safe map from server task id to its running task as a thin wrapper over
 * ConcurrentDictionary.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Tasks;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Orchestration.ServerTasks;

internal class RunningTaskLookup : IRunningTaskLookup
{
    private readonly ConcurrentDictionary<ServerTaskId, IRunningTask> runningTasks = new();

    /// <summary>
    /// Returns false and keeps the existing entry when the id is already registered, so a task is
    /// never tracked twice.
    /// </summary>
    public bool TryAdd(ServerTaskId taskId, IRunningTask running)
    {
        return runningTasks.TryAdd(taskId, running);
    }

    public bool TryGetValue(ServerTaskId taskId, [MaybeNullWhen(false)] out IRunningTask runningTask)
    {
        return runningTasks.TryGetValue(taskId, out runningTask);
    }

    public bool TryRemove(ServerTaskId taskId, [MaybeNullWhen(false)] out IRunningTask runningTask)
    {
        return runningTasks.TryRemove(taskId, out runningTask);
    }

    /// <summary>
    /// The key collection is a snapshot taken at the moment of the call.
    /// </summary>
    public ICollection<ServerTaskId> Keys => runningTasks.Keys;
}
