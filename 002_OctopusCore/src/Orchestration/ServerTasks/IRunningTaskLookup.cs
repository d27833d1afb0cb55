/*
 * Maps server task ids to running tasks with try-style add, get and remove. TryGetValue and
 * TryRemove may leave the out value null when they return false.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Tasks;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Orchestration.ServerTasks;

public interface IRunningTaskLookup
{
    ICollection<ServerTaskId> Keys { get; }
    bool TryAdd(ServerTaskId taskId, IRunningTask running);
    bool TryGetValue(ServerTaskId taskId, [MaybeNullWhen(false)] out IRunningTask runningTask);
    bool TryRemove(ServerTaskId taskId, [MaybeNullWhen(false)] out IRunningTask runningTask);
}
