/*
 * Fetches a single Argo CD application under a gateway. The route carries both argoCDGatewayId and
 * applicationId for binding into the request, and the mediator's response is returned as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Kubernetes.ArgoCD;

[ExperimentalApi]
public class GetArgoCDApplicationController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetArgoCDApplicationController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("argocdgateways/{argoCDGatewayId}/applications/{applicationId}")]
    public async Task<GetArgoCDApplicationResponse> GetArgoCDApplication(
        GetArgoCDApplicationRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
