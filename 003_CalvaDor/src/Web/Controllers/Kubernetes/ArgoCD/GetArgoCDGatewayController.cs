/*
 * Reads one Argo CD gateway for GET argocdgateways/{id}. It sends the bound request to the
 * mediator and returns the full response, not an inner resource as the interruption controllers
 * do.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Kubernetes.ArgoCD;

[ExperimentalApi]
public class GetArgoCDGatewayController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetArgoCDGatewayController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("argocdgateways/{id}")]
    public async Task<GetArgoCDGatewayResponse> GetArgoCDGateway(
        GetArgoCDGatewayRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
