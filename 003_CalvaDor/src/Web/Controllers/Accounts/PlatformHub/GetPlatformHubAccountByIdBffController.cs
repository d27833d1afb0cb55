/*
 * Handles GET platformhub/accounts/{id} by sending the bound request through the mediator and
 * returning the single account resource from the response.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub
{
    public class GetPlatformHubAccountByIdBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public GetPlatformHubAccountByIdBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Any value in this segment except the literal "all" reaches this action, because the list
        /// route claims that value.
        /// </summary>
        [HttpGet("platformhub/accounts/{id}")]
        public async Task<AccountResource> GetPlatformHubAccountByIdBff(GetPlatformHubAccountByIdBffRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // Only the Account property is returned, so any other data on the response stays on
            // the server.
            return response.Account;
        }
    }
}
