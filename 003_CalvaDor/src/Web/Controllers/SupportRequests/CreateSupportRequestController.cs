/*
 * Files a support request. The bound command goes through the mediator, and the whole response
 * object is returned with 201 Created. The controller is system-scoped, marked ExperimentalApi and
 * gated by InAppSupportFeatureToggle.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.SupportRequests;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace CalvaDor.Web.Controllers.SupportRequests;

[ExperimentalApi]
[FeatureToggle(typeof(InAppSupportFeatureToggle))]
public class CreateSupportRequestController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public CreateSupportRequestController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("supportrequest")]
    public async Task<CreatedResult<CreateSupportRequestResponse>> CreateSupportRequest(CreateSupportRequestCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<CreateSupportRequestCommand, CreateSupportRequestResponse>(command, cancellationToken);
        // No location URL is given for the created request; the response object itself carries the
        // result.
        return Created(string.Empty, response);
    }
}
