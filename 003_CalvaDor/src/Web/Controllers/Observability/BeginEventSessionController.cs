/*
 * Exposes an experimental POST that starts a Kubernetes event session. The mediator dispatches the
 * bound command, and the handler's response passes straight through to the caller. The endpoint is
 * gated by the Kubernetes live object status feature toggle.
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
public class BeginEventSessionController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public BeginEventSessionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("observability/events/sessions")]
    public async Task<BeginEventSessionResponse> BeginEventSession(BeginEventSessionCommand command, CancellationToken cancellationToken)
    {
        // This is sent as a command because it opens a session. FetchEventsController later reads
        // it at "observability/events/sessions/{sessionId}".
        var response = await mediator.Do<BeginEventSessionCommand, BeginEventSessionResponse>(command, cancellationToken);

        return response;
    }
}
#nullable disable
