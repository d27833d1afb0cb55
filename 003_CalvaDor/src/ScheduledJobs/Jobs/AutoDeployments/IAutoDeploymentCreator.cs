/*
 * Contract for acting on a group of auto-deploy queue items that share one AutoDeployKey. One
 * method works from a release id to create and commit a new deployment. The other works from an
 * existing deployment id to requeue that deployment. Both write to the task log.
 */
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.AutoDeployQueueItem;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments;

public interface IAutoDeploymentCreator
{
    Task CreateNewDeploymentFromReleaseOverrideAndCommit(
        IGrouping<AutoDeployKey, AutoDeployQueueItem> deployGroup,
        ReleaseId releaseId,
        ITaskLog taskLog,
        CancellationToken cancellationToken);

    Task RequeueExistingDeployment(
        IGrouping<AutoDeployKey, AutoDeployQueueItem> deployGroup,
        DeploymentId deploymentId,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
