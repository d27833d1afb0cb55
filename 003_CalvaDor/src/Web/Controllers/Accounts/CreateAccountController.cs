/*
 * Handles POST to accounts in a space by sending the bound command to the mediator and replying
 * with a Created result for the new account.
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
    public class CreateAccountController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateAccountController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Creates an account.
        /// </summary>
        [HttpPost("accounts")]
        public async Task<CreatedResult<AccountResource>> CreateAccount(
            CreateAccountCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);

            // Url.Content turns a Self link that begins with ~ into a path under the app base and
            // leaves other links unchanged, so the Location header respects the hosting path.
            return Created<AccountResource>(Url.Content(response.Resource.Links["Self"].ToString()),
                response.Resource);
        }
    }
}
