/*
 * Returns operating system names for GET machines/operatingsystem/names/all by sending the request
 * through the mediator's Request call and unwrapping the response's Names list. The action carries
 * DataVersionCacheEnabled keyed on the DeploymentTarget type, as the machines/all routes do.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;


namespace CalvaDor.Web.Controllers.DeploymentTargets;

public class GetDeploymentTargetOperatingSystemNamesAllController(IMediator mediator)
    : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("machines/operatingsystem/names/all")]
    [DataVersionCacheEnabled(typeof(DeploymentTarget))]
    public async Task<IList<string>> GetDeploymentTargetOperatingSystemNamesAll(
        GetDeploymentTargetOperatingSystemNamesAllRequest request,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentTargetOperatingSystemNamesAllRequest, GetDeploymentTargetOperatingSystemNamesAllResponse>(request, cancellationToken);
        return response.Names;
    }
}
