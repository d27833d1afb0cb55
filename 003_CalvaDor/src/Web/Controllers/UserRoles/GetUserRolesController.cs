/*
 * Lists user roles as a resource collection, passing the bound request to the mediator and
 * returning its UserRoles member.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.UserRoles;

public class GetUserRolesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetUserRolesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("userroles")]
    public async Task<ResourceCollection<UserRoleResource>> GetUserRoles([StringDelimitedByCommaSupportEnabled(nameof(GetUserRolesRequest.Ids))]GetUserRolesRequest request, CancellationToken cancellationToken)
    {
        return ((await mediator.Request(request, cancellationToken)).UserRoles);
    }
}
