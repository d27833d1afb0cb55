/*
 * Handles PUT platformhub/accounts/{accountId} by passing the bound modify command to the mediator
 * and returning the updated account resource from the command's result.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub
{
    public class ModifyPlatformHubAccountBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public ModifyPlatformHubAccountBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The placeholder here is named accountId, while the other account routes use id, so the
        /// value lands in route data under a different key.
        /// </summary>
        [HttpPut("platformhub/accounts/{accountId}")]
        public async Task<AccountResource> ModifyPlatformHubAccountBff(ModifyPlatformHubAccountBffCommand command, CancellationToken cancellationToken)
        {
            var resource = await mediator.Do(command, cancellationToken);
            // Only the Resource property of the command result is returned.
            return resource.Resource;
        }
    }
}
