/*
 * Pairs an asynchronous check, ShouldResume, with the Resume step for an action command; only
 * Resume takes a task log.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public interface IServerResumeActionHandler
    {
        Task<bool> ShouldResume(ActionCommand command, CancellationToken cancellationToken);
        Task Resume(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
