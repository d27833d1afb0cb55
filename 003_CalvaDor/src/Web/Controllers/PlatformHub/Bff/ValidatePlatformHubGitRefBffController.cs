/*
 * Validates a platform hub git reference by sending the command through the mediator and returning
 * the validation response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.PlatformHub.Bff;

public class ValidatePlatformHubGitRefBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public ValidatePlatformHubGitRefBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/git/validate")]
    [AllowGuest]
    public async Task<ValidatePlatformHubGitRefBffResponse> ValidatePlatformHubGitRefBff(ValidatePlatformHubGitRefBffCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
