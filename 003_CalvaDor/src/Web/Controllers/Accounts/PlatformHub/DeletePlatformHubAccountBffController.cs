/*
 * Handles DELETE platformhub/accounts/{id} by passing the bound delete command to the mediator and
 * returning its response object.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub
{
    public class DeletePlatformHubAccountBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public DeletePlatformHubAccountBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("platformhub/accounts/{id}")]
        public async Task<DeletePlatformHubAccountBffResponse> DeletePlatformHubAccountBff(DeletePlatformHubAccountBffCommand command, CancellationToken cancellationToken)
        {
            // Unlike the create and modify account endpoints, the mediator's whole response is
            // returned rather than one property taken from it.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
