/*
 * Serves the live status rollup shown on the projects page. Unlike the per-project endpoints, it
 * has no projectId in its route, so the request carries only what the space scope and query string
 * supply. The mediator answers it as a query, and the response is returned as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes;
using Octopus.FeatureToggles;
using CalvaDor.Web.Controllers.Validation;

namespace CalvaDor.Web.Controllers.Observability.Bff;

[FeatureToggle(typeof(KubernetesLiveObjectStatusFeatureToggle))]
public class GetProjectsPageLiveStatusRollupBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetProjectsPageLiveStatusRollupBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/livestatus")]
    public async Task<GetProjectsPageLiveStatusRollupBffResponse> GetProjectsPageLiveStatusRollupBff(GetProjectsPageLiveStatusRollupBffRequest request, CancellationToken cancellationToken)
    {
        // The response type is specific to the projects page, so other callers should use the
        // per-project endpoints instead.
        var response = await mediator.Request<GetProjectsPageLiveStatusRollupBffRequest, GetProjectsPageLiveStatusRollupBffResponse>(request, cancellationToken);
        return response;
    }
}
