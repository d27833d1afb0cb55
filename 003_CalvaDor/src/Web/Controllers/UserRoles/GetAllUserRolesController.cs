/*
 * Lists every user role by asking the mediator and returning the UserRoles array from its
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.UserRoles;

public class GetAllUserRolesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetAllUserRolesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The literal all segment outranks the userroles/{id} template in route precedence, so this
    /// path is not read as an id.
    /// </summary>
    [HttpGet("userroles/all")]
    [DataVersionCacheEnabled(typeof(UserRole))]
    public async Task<UserRoleResource[]> GetAllUserRoles(GetAllUserRolesRequest request, CancellationToken cancellationToken)
    {
        return ((await mediator.Request(request, cancellationToken)).UserRoles);
    }
}
