/*
 * Exposes an HTTP GET endpoint at api/steps/deploymenttargets that lists the deployment target
 * types offered by step packages. It asks the mediator for a response object and returns only that
 * object's DeploymentTargetTypeResources collection, so the body is a bare array rather than a
 * wrapper.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Resources.StepPackages;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;

namespace CalvaDor.Web.Controllers.StepPackages.DeploymentTargets;

/// <summary>
/// The controller-level api/ prefix is combined with the action template, and IgnoreApi keeps the
/// endpoint out of API explorer output such as generated OpenAPI documents.
/// </summary>
[ApiController]
[Route("api/")]
[ApiExplorerSettings(IgnoreApi = true)]
public class GetStepPackageDeploymentTargetTypesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetStepPackageDeploymentTargetTypesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    // Get the available deployment target types
    [HttpGet("steps/deploymenttargets")]
    public async Task<ICollection<StepPackageDeploymentTargetTypeResource>> GetStepPackageDeploymentTargetTypes(GetStepPackageDeploymentTargetTypesRequest request, CancellationToken cancellationToken)
    {
        var r = await mediator.Request<GetStepPackageDeploymentTargetTypesRequest, GetStepPackageDeploymentTargetTypesResponse>(request, cancellationToken);
        return r.DeploymentTargetTypeResources;
    }
}
