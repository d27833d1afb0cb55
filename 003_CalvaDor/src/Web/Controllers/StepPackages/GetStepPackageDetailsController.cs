/*
 * Exposes an HTTP GET endpoint that returns the details of one step package version, addressed by
 * stepPackageId and stepPackageVersion under both api/steps/ and api/steps/deploymenttargets/. It
 * passes the bound request to the mediator. Like the latest-version controller, it derives from
 * ControllerBase with its own api/ route.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.StepPackages.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.StepPackages;

[ApiController]
[Route("api/")]
[ApiExplorerSettings(IgnoreApi = true)]
public class GetStepPackageDetailsController : ControllerBase
{
    readonly IMediator mediator;

    public GetStepPackageDetailsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("steps/{stepPackageId}/{stepPackageVersion}")]
    [HttpGet("steps/deploymenttargets/{stepPackageId}/{stepPackageVersion}")]
    public async Task<GetStepPackageDetailsResponse> GetStepPackageDetails(GetStepPackageDetailsRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetStepPackageDetailsRequest, GetStepPackageDetailsResponse>(request, cancellationToken);
    }
}
