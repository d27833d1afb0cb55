/*
 * Returns one resource for a project, environment and machine to SpaceScopedApiController callers.
 * The controller carries the FeatureToggle attribute for KubernetesLiveObjectStatusFeatureToggle.
 * The bound GetResourceRequest goes to the mediator's Request, and its GetResourceResponse is
 * returned unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes;
using Octopus.FeatureToggles;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

[FeatureToggle(typeof(KubernetesLiveObjectStatusFeatureToggle))]
public class GetResourceController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetResourceController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Two routes lead to this action and differ only after the environment: the literal
    /// untenanted, or tenants/{tenantId}. A tenantId route value therefore exists only when the
    /// second form is used.
    /// </summary>
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/machines/{machineId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/machines/{machineId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
    public async Task<GetResourceResponse> GetResource(GetResourceRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetResourceRequest, GetResourceResponse>(request, cancellationToken);
    }
}
