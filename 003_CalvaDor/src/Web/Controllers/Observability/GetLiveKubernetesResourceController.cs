/*
 * Returns the live state of a resource on a machine. Two GET templates reach one action, one
 * untenanted and one under tenants/{tenantId}. The bound request passes through the mediator's
 * Request, and the reply type is shared with the ArgoCD live resource endpoint.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

public class GetLiveKubernetesResourceController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetLiveKubernetesResourceController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
     [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
     [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
     public async Task<GetResourceResponse> GetLiveKubernetesResource( GetLiveKubernetesResourceRequest request, CancellationToken cancellationToken)
     {
         return await mediator.Request<GetLiveKubernetesResourceRequest, GetResourceResponse>(request, cancellationToken);
     }
}
