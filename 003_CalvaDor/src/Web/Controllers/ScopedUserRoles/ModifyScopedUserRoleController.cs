/*
 * Updates one scoped user role on PUT scopeduserroles/{id} by passing the bound modify command to
 * the mediator and returning the updated resource.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ScopedUserRoles
{
    public class ModifyScopedUserRoleController : MixedScopedApiController
    {
        private readonly IMediator mediator;

        public ModifyScopedUserRoleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("scopeduserroles/{id}")]
        public async Task<Core.Resources.ScopedUserRoleResource> ModifyScopedUserRole_Legacy(ModifyScopedUserRoleCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyScopedUserRoleCommand, ModifyScopedUserRoleResponse>(command, cancellationToken);
            // Only the ScopedUserRole part of the reply reaches the caller, so any other data on
            // the response object is not serialized.
            return response.ScopedUserRole;
        }
    }
}
