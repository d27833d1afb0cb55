/*
 * Executes a server task, optionally waiting for it to complete, and cancels a task with a reason.
 */
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.TaskQueue;

public interface ITaskRunner
{
    Task Execute(ServerTask task, CancellationToken cancellationToken, bool waitForCompletion = false);
    void Cancel(ServerTask task, string reason);
}
