/*
 * A cancellable, pausable server task that can be started and knows its space id. It reports
 * whether completing the task failed and can attempt completion again.
 */
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.ServerTasks
{
    public interface IRunningTask : ICancellable, IPausable
    {
        void Start();
        bool FailedToComplete();
        void ReattemptCompleteTask();
        string SpaceId { get; }
    }
}
