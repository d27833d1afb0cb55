/*
 * Handles PUT for one account. The bound ModifyAccountCommand takes its route value from accountId
 * rather than id, goes to the mediator, and the updated resource is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Accounts
{
    public class ModifyAccountController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyAccountController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Modifies an account
        /// </summary>
        [HttpPut("accounts/{accountId}")]
        public async Task<AccountResource> ModifyAccount(
            ModifyAccountCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // Only Resource is sent back; other members of the response are not exposed by this
            // route.
            return response.Resource;
        }
    }
}
