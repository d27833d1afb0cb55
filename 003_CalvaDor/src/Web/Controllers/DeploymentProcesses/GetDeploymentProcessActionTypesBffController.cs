/*
 * Passes the action-types request for a deployment process straight to the mediator and returns
 * its response object unchanged, with nothing unwrapped.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deployments.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.DeploymentProcesses;

/// <summary>
/// IgnoreApi keeps this controller out of the API explorer, so it is left out of generated API
/// descriptions such as Swagger.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class GetDeploymentProcessActionTypesBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetDeploymentProcessActionTypesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("deploymentProcess/actionTypes")]
    public async Task<GetDeploymentProcessActionTypesBffResponse> GetDeploymentProcessActionTypesBff(
        GetDeploymentProcessActionTypesBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetDeploymentProcessActionTypesBffRequest, GetDeploymentProcessActionTypesBffResponse>(request, cancellationToken);
    }
}
