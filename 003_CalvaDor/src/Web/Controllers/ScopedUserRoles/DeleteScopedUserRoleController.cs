/*
 * Handles DELETE on scopeduserroles/{id} by sending the bound delete command through the mediator
 * and returning nothing.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ScopedUserRoles
{
    public class DeleteScopedUserRoleController : MixedScopedApiController
    {
        private readonly IMediator mediator;

        public DeleteScopedUserRoleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("scopeduserroles/{id}")]
        public async Task DeleteScopedUserRole(DeleteScopedUserRoleCommand command, CancellationToken cancellationToken)
        {
            // The handler's response is awaited only so the action waits for it to finish, then
            // dropped. The plain Task action therefore yields an empty 200 reply unless the
            // mediator throws.
            await mediator.Do<DeleteScopedUserRoleCommand, DeleteScopedUserRoleResponse>(command, cancellationToken);
        }
    }
}
