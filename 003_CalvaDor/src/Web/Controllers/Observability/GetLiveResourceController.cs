/*
 * Exposes, as an experimental public API, the live state of one Kubernetes resource, located by
 * project, environment, optional tenant, machine and resource id. The route shape matches
 * GetLiveResourceManifestBffController without the "/manifest" suffix. This controller derives
 * from SpaceScopedApiController rather than the BFF base.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.FeatureToggles;
using CalvaDor.Web.Controllers.Validation;

#nullable enable
namespace CalvaDor.Web.Controllers.Observability;

[ExperimentalApi]
[FeatureToggle(typeof(KubernetesLiveObjectStatusFeatureToggle))]
public class GetLiveResourceController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetLiveResourceController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// On the untenanted path tenantId is never bound, so the request sees its default value. The
    /// tenanted path supplies it from the URL.
    /// </summary>
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/machines/{machineId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/machines/{machineId}/resources/{desiredOrKubernetesMonitoredResourceId}")]
    public async Task<GetLiveResourceResponse> GetLiveResource(GetLiveResourceRequest request, CancellationToken cancellationToken)
    {
        // This is sent as a query through Request, and the handler's result is returned without
        // any reshaping.
        var response = await mediator.Request<GetLiveResourceRequest, GetLiveResourceResponse>(request, cancellationToken);

        return response;
    }
}
#nullable disable
