/*
 * Deletes a PlatformHub account at system scope by sending the command bound from the id route
 * value to the mediator and returning its response.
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
    public class DeletePlatformHubAccountController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public DeletePlatformHubAccountController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Deletes a PlatformHub account.
        /// </summary>
        [HttpDelete("platformhub/accounts/{id}")]
        public async Task<DeletePlatformHubAccountResponse> DeletePlatformHubAccount(
            DeletePlatformHubAccountCommand command, CancellationToken cancellationToken)
        {
            // Unlike the space account delete, this has one route only, and the mediator's
            // response is always the body.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
