/*
 * Exposes two GET routes over the same GetAllDeploymentTargetsRequest and mediator handler.
 * machines/all returns only the DeploymentTargets array and applies the
 * StringDelimitedByCommaSupportEnabled binder to Ids. machines/all/v1 returns the whole response
 * without that binder. Both actions carry DataVersionCacheEnabled for the DeploymentTarget type.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentTargets;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.DeploymentTargets;

public class GetAllDeploymentTargetsController(IMediator mediator)
    : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("machines/all")]
    [DataVersionCacheEnabled(typeof(DeploymentTarget))]
    public async Task<MachineResource[]> GetAllDeploymentTargets_Legacy(
        [StringDelimitedByCommaSupportEnabled(nameof(GetAllDeploymentTargetsRequest.Ids))]
        GetAllDeploymentTargetsRequest request,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetAllDeploymentTargetsRequest, GetAllDeploymentTargetsResponse>(request, cancellationToken);
        return response.DeploymentTargets;
    }

    [HttpGet("machines/all/v1")]
    [DataVersionCacheEnabled(typeof(DeploymentTarget))]
    public async Task<GetAllDeploymentTargetsResponse> GetAllDeploymentTargets(
        GetAllDeploymentTargetsRequest request,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetAllDeploymentTargetsRequest, GetAllDeploymentTargetsResponse>(request, cancellationToken);
        return response;
    }
}
