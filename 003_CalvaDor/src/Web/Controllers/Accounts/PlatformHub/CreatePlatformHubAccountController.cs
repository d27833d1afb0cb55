/*
 * Creates a PlatformHub account at system scope, outside any space, and replies with a Created
 * result whose body is the mediator's whole response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub
{
    public class CreatePlatformHubAccountController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public CreatePlatformHubAccountController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Creates a new PlatformHub account.
        /// </summary>
        [HttpPost("platformhub/accounts")]
        public async Task<CreatedResult<CreatePlatformHubAccountResponse>> CreatePlatformHubAccount(
            CreatePlatformHubAccountCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // The location is built by hand from the returned Id, so Id 42 gives
            // api/platformhub/accounts/42; unlike the space account route, it is not passed
            // through Url.Content.
            return new CreatedResult<CreatePlatformHubAccountResponse>($"api/platformhub/accounts/{response.Id}",
                response);
        }
    }
}
