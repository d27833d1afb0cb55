/*
 * Returns the rolled-up live status of one project in one environment to the frontend. The
 * route-bound request is passed to the mediator as a query, and its response is returned
 * untouched. The controller is gated by the Kubernetes live object status toggle.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.FeatureToggles;

namespace CalvaDor.Web.Controllers.Observability.Bff;

[FeatureToggle(typeof(KubernetesLiveObjectStatusFeatureToggle))]
public class GetLiveStatusRollupBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetLiveStatusRollupBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The untenanted form omits the tenant segment, so tenantId stays unset on the request. The
    /// tenanted form fills it from the URL.
    /// </summary>
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/livestatus/rollup")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/livestatus/rollup")]
    public async Task<GetLiveStatusRollupBffResponse> GetLiveStatusRollupBff(GetLiveStatusRollupBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetLiveStatusRollupBffRequest, GetLiveStatusRollupBffResponse>(request, cancellationToken);
        return response;
    }
}
