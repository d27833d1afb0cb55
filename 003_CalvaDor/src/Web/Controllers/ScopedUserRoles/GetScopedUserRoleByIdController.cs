/*
 * Serves GET scopeduserroles/{id}: the bound request goes to the mediator as a query, and only the
 * ScopedUserRole property of the reply is sent back.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ScopedUserRoles
{
    public class GetScopedUserRoleByIdController : MixedScopedApiController
    {
        private readonly IMediator mediator;

        public GetScopedUserRoleByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("scopeduserroles/{id}")]
        public async Task<Core.Resources.ScopedUserRoleResource?> GetScopedUserRoleById(GetScopedUserRoleByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetScopedUserRoleByIdRequest, GetScopedUserRoleByIdResponse>(request, cancellationToken);
            // The nullable role passes straight through. This action does not turn a null into a
            // 404, so the status the caller sees for a null is left to the output formatters.
            return response.ScopedUserRole;
        }
    }
}
