/*
 * Returns pod log lines for an Argo CD gateway from GET argocdgateways/{id}/podlogs. The
 * mediator's response is itself the GatewayLogLineResource array, so nothing is unwrapped before
 * it is serialized.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Kubernetes.ArgoCD;

[ExperimentalApi]
public class GetArgoCDGatewayPodLogsController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetArgoCDGatewayPodLogsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("argocdgateways/{id}/podlogs")]
    public async Task<GatewayLogLineResource[]> GetArgoCDGatewayPodLogs(
        GetArgoCDGatewayPodLogsRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
