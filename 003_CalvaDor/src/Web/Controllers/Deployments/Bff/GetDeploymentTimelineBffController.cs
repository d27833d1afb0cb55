/*
 * Returns the deployment timeline for one project and environment pair. It forwards the bound
 * request to the mediator and passes the response back unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deployments.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Deployments.Bff;

public class GetDeploymentTimelineBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetDeploymentTimelineBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Both projectId and environmentId come from the route, and the route template ends with a
    /// trailing slash.
    /// </summary>
    [HttpGet("projects/{projectId}/environments/{environmentId}/deployments/timeline/")]
    public async Task<GetDeploymentTimelineBffResponse> GetDeploymentTimelineBff(GetDeploymentTimelineBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetDeploymentTimelineBffRequest, GetDeploymentTimelineBffResponse>(request, cancellationToken);
    }
}
