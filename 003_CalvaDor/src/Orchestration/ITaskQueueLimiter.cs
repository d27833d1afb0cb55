/*
 * Reports whether too many tasks are running.
 */
namespace CalvaDor.Orchestration
{
    public interface ITaskQueueLimiter
    {
        bool HasTooManyRunningTasks();
    }
}
