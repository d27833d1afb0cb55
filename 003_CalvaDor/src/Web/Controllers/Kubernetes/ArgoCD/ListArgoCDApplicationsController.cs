/*
 * Lists the Argo CD applications under one gateway for GET
 * argocdgateways/{argoCDGatewayId}/applications, returning the mediator response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Kubernetes.ArgoCD;

[ExperimentalApi]
public class ListArgoCDApplicationsController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public ListArgoCDApplicationsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This template lacks the applicationId segment of the single-application route, so the two
    /// templates do not collide.
    /// </summary>
    [HttpGet("argocdgateways/{argoCDGatewayId}/applications")]
    public async Task<ListArgoCDApplicationsResponse> ListArgoCDApplications(ListArgoCDApplicationsRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
