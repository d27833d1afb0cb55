/*
 * Exposes an experimental GET that reads from an existing container-log session named by sessionId
 * in the route. The mediator answers the bound request as a query. This pairs with
 * BeginContainerLogsController, which opens sessions under the same route prefix. The controller
 * is gated by the Kubernetes live object status toggle.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes;
using Octopus.Observability.MessageContracts.Features.ContainerLogs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.FeatureToggles;
using CalvaDor.Web.Controllers.Validation;

#nullable enable
namespace CalvaDor.Web.Controllers.Observability;

[ExperimentalApi]
[FeatureToggle(typeof(KubernetesLiveObjectStatusFeatureToggle))]
public class FetchContainerLogsController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public FetchContainerLogsController(IMediator mediator)
    {
        this.mediator = mediator;
    }


    [HttpGet("observability/logs/sessions/{sessionId}")]
    public async Task<FetchContainerLogsResponse> FetchContainerLogs(FetchContainerLogsRequest request, CancellationToken cancellationToken)
    {
        // A read, so it goes through Request; any unknown session id is left to the handler to
        // report.
        var response = await mediator.Request<FetchContainerLogsRequest, FetchContainerLogsResponse>(request, cancellationToken);

        return response;
    }
}
#nullable disable
