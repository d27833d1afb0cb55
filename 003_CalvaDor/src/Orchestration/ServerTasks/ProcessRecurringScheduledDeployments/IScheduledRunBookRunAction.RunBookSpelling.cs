/*
 * Asynchronously runs a scheduled runbook for a project trigger and writes to the given task log.
 */
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments;

public interface IScheduledRunBookRunAction
{
    public Task Execute(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken);
}
