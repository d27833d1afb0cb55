/*
 * Returns the live manifest of a resource under an ArgoCD application or instance. Four GET
 * templates ending in /manifest reach one action, covering application or instance, each
 * untenanted or with tenants/{tenantId}. Only the tenanted forms supply a tenant from the path.
 * The request goes through the mediator's Request, and the reply uses the same manifest response
 * type as the first machine-based manifest action.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

[ExperimentalApi]
public class GetLiveArgoCDResourceManifestController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetLiveArgoCDResourceManifestController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/argocdinstances/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/argocdinstances/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest")]
    public async Task<GetResourceManifestResponse> GetLiveArgoCDResourceManifest(GetLiveArgoCDResourceManifestRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetLiveArgoCDResourceManifestRequest, GetResourceManifestResponse>(request, cancellationToken);
    }
}
