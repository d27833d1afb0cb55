/*
 * Handles POST to scopeduserroles by sending the bound create command through the mediator and
 * answering 201 Created with the new scoped user role as the body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ScopedUserRoles
{
    public class CreateScopedUserRoleController : MixedScopedApiController
    {
        private readonly IMediator mediator;

        public CreateScopedUserRoleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("scopeduserroles")]
        public async Task<CreatedResult<Core.Resources.ScopedUserRoleResource>> CreateScopedUserRole(CreateScopedUserRoleCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateScopedUserRoleCommand, CreateScopedUserRoleResponse>(command, cancellationToken);
            // The Location header comes from the resource's own Self link. Url.Content turns a
            // link that starts with ~ into a path under the application base, and passes any other
            // value through unchanged.
            return Created(Url.Content(response.ScopedUserRole.Links["Self"].ToString()), response.ScopedUserRole);
        }
    }
}
