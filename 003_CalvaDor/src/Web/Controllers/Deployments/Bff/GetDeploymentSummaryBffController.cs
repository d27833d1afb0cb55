/*
 * Serves the deployment summary for one id to the BFF caller. It passes the bound request to the
 * mediator and returns the response object whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deployments.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Deployments.Bff;

public class GetDeploymentSummaryBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetDeploymentSummaryBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The {id} route value is bound into the request, and no other route segment narrows it.
    /// </summary>
    [HttpGet("deployments/summary/{id}")]
    public async Task<GetDeploymentSummaryBffResponse> GetDeploymentSummaryBff(GetDeploymentSummaryBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetDeploymentSummaryBffRequest, GetDeploymentSummaryBffResponse>(request, cancellationToken);
    }
}
