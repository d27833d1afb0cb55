/*
 * Runs the runbook action for one project trigger, writing to the given task log and taking a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments
{
    public interface IScheduledRunbookRunAction
    {
        Task Execute(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
