/*
 * Deletes a Kubernetes monitor. DELETE observability/kubernetes-monitors/{id} passes the bound
 * command and cancellation token to the mediator's Do and returns its response unchanged. The GET
 * by-id endpoint uses the same path, and the HTTP verb alone separates them.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Observability;

namespace CalvaDor.Web.Controllers.Observability;

public class DeleteKubernetesMonitorByIdController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public DeleteKubernetesMonitorByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpDelete("observability/kubernetes-monitors/{id}")]
    public async Task<DeleteKubernetesMonitorByIdResponse> DeleteKubernetesMonitorById(DeleteKubernetesMonitorByIdCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<DeleteKubernetesMonitorByIdCommand, DeleteKubernetesMonitorByIdResponse>(command, cancellationToken);
    }
}
