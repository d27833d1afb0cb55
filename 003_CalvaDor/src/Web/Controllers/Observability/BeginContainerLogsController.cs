/*
 * Exposes an experimental POST that starts a container-log session. The bound command is sent to
 * the mediator as a command, and the handler's response is returned as is. The controller is tied
 * to the Kubernetes live object status feature toggle.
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
public class BeginContainerLogsController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public BeginContainerLogsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("observability/logs/sessions")]
    public async Task<BeginContainerLogsResponse> BeginContainerLogs(BeginContainerLogsCommand command, CancellationToken cancellationToken)
    {
        // Do is used rather than Request because this call creates state.
        // FetchContainerLogsController reads from the same "observability/logs/sessions" route,
        // keyed by sessionId.
        var response = await mediator.Do<BeginContainerLogsCommand, BeginContainerLogsResponse>(command, cancellationToken);

        return response;
    }
}
#nullable disable
