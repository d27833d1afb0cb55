/*
 * Decides whether a requested child deployment should go ahead. It uses the deployment condition,
 * a release version string, the project, the target environment and tenant, and the external
 * server task id, and returns a DeployCheckResult asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested;

public interface IShouldWeDeployChecker
{
    Task<DeployCheckResult> CheckIfWeShouldDeploy(
        DeployRelease.DeploymentCondition condition,
        string version,
        Project project,
        DeploymentEnvironmentId environmentId,
        TenantId tenantId,
        ExternalServerTaskId externalId,
        CancellationToken cancellationToken);
}
