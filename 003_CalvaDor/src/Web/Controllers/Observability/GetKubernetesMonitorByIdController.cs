/*
 * Fetches one Kubernetes monitor. GET observability/kubernetes-monitors/{id} passes the bound
 * request to the mediator's Request and returns its response unchanged. The DELETE endpoint shares
 * this exact path, and the HTTP verb alone decides which action runs.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Observability;

namespace CalvaDor.Web.Controllers.Observability;

public class GetKubernetesMonitorByIdController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetKubernetesMonitorByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("observability/kubernetes-monitors/{id}")]
    public async Task<GetKubernetesMonitorByIdResponse> GetKubernetesMonitorById(GetKubernetesMonitorByIdRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetKubernetesMonitorByIdRequest, GetKubernetesMonitorByIdResponse>(request, cancellationToken);
    }
}
