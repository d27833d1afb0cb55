/*
 * Exposes an HTTP GET endpoint that returns the latest version of a step package, under both the
 * steps/ and the steps/deploymenttargets/ forms. It derives from ControllerBase with its own
 * ApiController attribute and api/ route.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.StepPackages.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.StepPackages;

[ApiController]
[Route("api/")]
[ApiExplorerSettings(IgnoreApi = true)]
public class GetStepLatestVersionController : ControllerBase
{
    readonly IMediator mediator;

    public GetStepLatestVersionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// A path such as api/steps/X/latest-version also fits
    /// steps/{stepPackageId}/{stepPackageVersion} in GetStepPackageDetailsController. Routing picks
    /// this action because a literal segment outranks a parameter.
    /// </summary>
    [HttpGet("steps/{stepId}/latest-version")]
    [HttpGet("steps/deploymenttargets/{stepId}/latest-version")]
    public async Task<GetStepLatestVersionResponse> GetStepLatestVersion(GetStepLatestVersionRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetStepLatestVersionRequest, GetStepLatestVersionResponse>(request, cancellationToken);
    }
}
