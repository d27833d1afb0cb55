/*
 * Submits a platform hub trial request by passing the bound command to the mediator and returning
 * its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.PlatformHub.Bff;

public class RequestPlatformHubTrialBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public RequestPlatformHubTrialBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/request-platformhub-trial")]
    public async Task<RequestPlatformHubTrialBffResponse> RequestPlatformHubTrialBff(RequestPlatformHubTrialBffCommand command, CancellationToken cancellationToken)
    {
        // Uses Do, the command path, because this action changes state rather than only reading
        // it.
        return await mediator.Do(command, cancellationToken);
    }
}
