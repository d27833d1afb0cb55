/*
 * Starts and stops the task queue, and cancels running tasks ahead of a shutdown.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.TaskQueue;

public interface ITaskQueue
{
    void Start();
    void Stop();
    Task CancelRunningTasksInPreparationForShutdown(CancellationToken cancellationToken);
}
