/*
 * Contract that turns projects and auto-deploy machines into auto-deploy queue items
 * asynchronously, writing to the given task log.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.AutoDeployQueueItem;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments;

public interface IAutoDeployQueueItemBuilder
{
    Task<IReadOnlyList<AutoDeployQueueItem>> Build(IReadOnlyList<Project> projects,
        IReadOnlyList<AutoDeployMachine> machines, ITaskLog taskLog, CancellationToken cancellationToken);
}
