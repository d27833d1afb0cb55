using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NodaTime.Extensions;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Executions;

public class ArgoCDActionCustomPropertiesLoader : IActionCustomPropertiesLoader
{
    readonly IArgoCDApplicationRepository applicationRepository;
    readonly IClock clock;

    public ArgoCDActionCustomPropertiesLoader(IArgoCDApplicationRepository applicationRepository, IClock clock)
    {
        this.applicationRepository = applicationRepository;
        this.clock = clock;
    }
    
    public IReadOnlyCollection<string> ActionTypes => ArgoCDActionNames.AllActionTypes;

    /// <summary>
    /// Loads and returns the ArgoCD custom properties for the given context.
    /// </summary>
    /// <param name="spaceId">The ID of the Octopus Space.</param>
    /// <param name="projectId">The ID of the project.</param>
    /// <param name="environmentId">The ID of the deployment environment.</param>
    /// <param name="tenantId">The ID of the tenant (optional).</param>
    /// <param name="cancellationToken">A cancellation token to allow the operation to be cancelled.</param>
    /// <returns>A task representing the asynchronous operation. The task result is the loaded custom properties.</returns>
    public async Task<ExecutionActionCustomPropertiesDto> Load(SpaceId spaceId,
        ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId? tenantId, CancellationToken cancellationToken)
    {
        // Applications come back already split into deployable and undeployable for this project,
        // environment and optional tenant.
        var result = await applicationRepository.GetApplicationsForDeployment(projectId, environmentId,
            tenantId, cancellationToken);

        // Several applications can share a gateway, so gateways are deduplicated by id and each
        // one is listed once.
        var gateways = result.DeployableApplications
            .Select(x => x.ArgoCDGateway)
            .DistinctBy(g => g.Id)
            .ToArray();
        
        // One instant is taken for the whole load so that every application is judged stale
        // against the same time.
        var now = clock.GetCurrentInstant();
        return new ArgoCDActionCustomPropertiesDto(
            gateways.Select(g => new ExecutionsArgoCDGatewayDto(g.Id, g.Name)).ToArray(),
            result.DeployableApplications.Select(x => MapApplication(x.Application, x.ArgoCDGateway, now)).ToArray(),
            result.UndeployableApplications.Select(app => (MapApplication(app.Application, app.ArgoCDGateway, now), 
                new ExecutionsArgoCDGatewayDto(app.ArgoCDGateway.Id, app.ArgoCDGateway.Name))).ToArray()
            );
    }
    
    /// <summary>
    /// Converts a stored application into the execution message form. When several sources share a
    /// repository address, that address appears once in the repository list.
    /// </summary>
    static ExecutionsArgoCDApplicationDto MapApplication(Model.Kubernetes.ArgoCD.ArgoCDApplication a, Model.Kubernetes.ArgoCD.ArgoCDGateway gateway, Instant now)
    {
        return new ExecutionsArgoCDApplicationDto(
            a.Id.Value,
            a.Name,
            a.KubernetesNamespace,
            a.ApplicationSources
                .Select(s => s.RepositoryUrl)
                .Distinct()
                .ToArray(),
            a.Manifest,
            a.TryGetClusterDefaultContainerRegistry() ?? "docker.io",
            a.ArgoCDGatewayId,
            gateway.WebUIUri,
            StaleResourceCalculator.IsStaleResource(now, a.LastModified.ToInstant()),
            a.ApplicationSources.Count
        );
    }
}
