/*
 * Handles POST platformhub/accounts by passing the bound create command to the mediator and
 * returning the account resource from the command's result, wrapped as a created result.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub
{
    public class CreatePlatformHubAccountBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public CreatePlatformHubAccountBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("platformhub/accounts")]
        public async Task<CreatedResult<AccountResource>> CreatePlatformHubAccountBff(CreatePlatformHubAccountBffCommand command, CancellationToken cancellationToken)
        {
            // Do runs the command through the mediator and waits for it, honouring the request's
            // cancellation token.
            var resource = await mediator.Do(command, cancellationToken);
            // The location is an empty string rather than a link to the new account, and only the
            // Resource property of the result is sent back.
            return new CreatedResult<AccountResource>(string.Empty, resource.Resource);
        }
    }
}
