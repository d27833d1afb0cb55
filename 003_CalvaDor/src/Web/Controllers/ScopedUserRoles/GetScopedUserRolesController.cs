/*
 * Lists scoped user roles for GET scopeduserroles by sending the bound request through the
 * mediator and returning the ResourceCollection held in the reply's Resources.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.ScopedUserRoles
{
    public class GetScopedUserRolesController : MixedScopedApiController
    {
        private readonly IMediator mediator;

        public GetScopedUserRolesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("scopeduserroles")]
        public async Task<ResourceCollection<Core.Resources.ScopedUserRoleResource>> GetScopedUserRoles(GetScopedUserRolesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetScopedUserRolesRequest, GetScopedUserRolesResponse>(request, cancellationToken);
            // The collection is returned exactly as the handler built it. Any filtering or paging
            // carried by the request is applied there, not in this action.
            return response.Resources;
        }
    }
}
