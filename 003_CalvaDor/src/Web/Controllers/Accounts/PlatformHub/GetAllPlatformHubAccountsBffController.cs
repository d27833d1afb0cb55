/*
 * Handles GET platformhub/accounts/all by sending the bound request through the mediator and
 * returning only the account array from the response.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub
{
    public class GetAllPlatformHubAccountsBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public GetAllPlatformHubAccountsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal segment "all" shares its prefix with the {id} template of the get-by-id
        /// route. ASP.NET Core routing ranks a literal above a parameter, so "all" is never read as
        /// an id.
        /// </summary>
        [HttpGet("platformhub/accounts/all")]
        public async Task<AccountResource[]> GetAllPlatformHubAccountsBff(GetAllPlatformHubAccountsBffRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The caller receives a bare array of accounts, not the response wrapper.
            return response.Accounts;
        }
    }
}
