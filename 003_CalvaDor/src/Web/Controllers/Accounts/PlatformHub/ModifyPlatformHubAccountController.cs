/*
 * Exposes a system-scoped PUT endpoint at platformhub/accounts/{id} that sends a bound
 * ModifyPlatformHubAccountCommand to the mediator and returns its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub;

public class ModifyPlatformHubAccountController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyPlatformHubAccountController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    /// <summary>
    /// Uses mediator.Do, the write counterpart to the Request calls in the read controllers, and
    /// passes the cancellation token along.
    /// </summary>
    [HttpPut("platformhub/accounts/{id}")]
    public async Task<ModifyPlatformHubAccountResponse> ModifyPlatformHubAccount(ModifyPlatformHubAccountCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
