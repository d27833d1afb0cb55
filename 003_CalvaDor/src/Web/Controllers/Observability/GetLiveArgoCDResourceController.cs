/*
 * Returns the live state of a resource under an ArgoCD application or instance. Four GET templates
 * reach one action: application or instance, each untenanted or under tenants/{tenantId}. These
 * paths are the logs, events and manifest routes without their trailing segment. The request goes
 * through the mediator's Request, and the reply type is shared with the machine-based live
 * resource endpoint.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

[ExperimentalApi]
public class GetLiveArgoCDResourceController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetLiveArgoCDResourceController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/argocdinstances/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/argocdinstances/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
    public async Task<GetResourceResponse> GetLiveArgoCDResource(GetLiveArgoCDResourceRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetLiveArgoCDResourceRequest, GetResourceResponse>(request, cancellationToken);
    }
}
