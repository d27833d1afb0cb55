/*
 * Registers a Kubernetes monitor. The bound command goes through the mediator's Do, and its
 * response is returned unchanged. Both POST routes reach this same action, so removing either one
 * breaks callers that still post to it.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Observability;

namespace CalvaDor.Web.Controllers.Observability;

public class RegisterKubernetesMonitorController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public RegisterKubernetesMonitorController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("observability/agents")] //Legacy endpoint
    [HttpPost("observability/kubernetes-monitors")]
    public async Task<RegisterKubernetesMonitorResponse> RegisterKubernetesMonitor(RegisterKubernetesMonitorCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<RegisterKubernetesMonitorCommand, RegisterKubernetesMonitorResponse>(command, cancellationToken);
    }
}
