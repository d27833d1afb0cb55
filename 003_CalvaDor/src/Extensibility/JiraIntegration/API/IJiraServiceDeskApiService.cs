// The project's Jira Service Desk extension API, written from its implementation (JiraServiceDeskApiService): the reads it offers the extension.
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Extensibility.JiraIntegration.API;

/// <summary>
/// What the Jira Service Desk extension may read from the server about the deployment it is
/// raising a change request for.
/// </summary>
public interface IJiraServiceDeskApiService
{
    Task<DeploymentResource> GetDeployment(DeploymentId deploymentId, CancellationToken cancellationToken);
    Task<BaseEnvironmentV2Resource> GetDeploymentEnvironment(SpaceId spaceId, DeploymentEnvironmentId deploymentEnvironmentId, CancellationToken cancellationToken);
    Task<TenantResource> GetTenant(SpaceId spaceId, TenantId tenantId, CancellationToken cancellationToken);
    Task<ProjectResource> GetProject(ProjectId projectId, CancellationToken cancellationToken);
    Task<ReleaseResource> GetRelease(SpaceId spaceId, ReleaseId releaseId, CancellationToken cancellationToken);
    Task<TaskResource> GetServerTask(ServerTaskId serverTaskId, CancellationToken cancellationToken);
}
