/*
 * Exposes an experimental GET that reads Kubernetes events from the session named by sessionId in
 * the route. The mediator resolves the bound request as a query, and its response is returned
 * unchanged. Sessions under this route are opened by BeginEventSessionController.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes;
using Octopus.Observability.MessageContracts.Features.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.FeatureToggles;
using CalvaDor.Web.Controllers.Validation;

#nullable enable
namespace CalvaDor.Web.Controllers.Observability;

[ExperimentalApi]
[FeatureToggle(typeof(KubernetesLiveObjectStatusFeatureToggle))]
public class FetchEventsController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public FetchEventsController(IMediator mediator)
    {
        this.mediator = mediator;
    }


    [HttpGet("observability/events/sessions/{sessionId}")]
    public async Task<FetchEventsResponse> FetchEvents(FetchEventsRequest request, CancellationToken cancellationToken)
    {
        // The handler decides what an unknown or expired sessionId yields; this action passes its
        // answer through.
        var response = await mediator.Request<FetchEventsRequest, FetchEventsResponse>(request, cancellationToken);

        return response;
    }
}
#nullable disable
