/*
 * Processes a single project trigger for recurring scheduled deployments, writing to the given
 * task log and taking a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments
{
    public interface IScheduledProjectTriggerProcessor
    {
        Task ProcessProjectTrigger(ProjectTrigger projectTrigger, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
