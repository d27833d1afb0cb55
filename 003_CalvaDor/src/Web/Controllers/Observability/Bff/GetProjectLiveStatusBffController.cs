/*
 * Returns the live status of a single project to the frontend, identified by the projectId route
 * value. The mediator resolves the bound request as a query, and the response is passed through
 * without change. The route exists only as far as the live object status feature toggle allows.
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

namespace CalvaDor.Web.Controllers.Observability.Bff;

[FeatureToggle(typeof(KubernetesLiveObjectStatusFeatureToggle))]
public class GetProjectLiveStatusBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetProjectLiveStatusBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/livestatus")]
    public async Task<GetProjectLiveStatusBffResponse> GetProjectLiveStatusBff(GetProjectLiveStatusBffRequest request, CancellationToken cancellationToken)
    {
        // The handler owns all the work; this action adds no filtering or mapping of its own.
        var response = await mediator.Request<GetProjectLiveStatusBffRequest, GetProjectLiveStatusBffResponse>(request, cancellationToken);
        return response;
    }
}
