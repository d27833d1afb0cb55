/*
 * Fetches one user role by the id in the route, sending the request to the mediator and returning
 * only the UserRole from its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.UserRoles;

public class GetUserRoleByIdController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetUserRoleByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// A GET to userroles/all never reaches here, because that literal template ranks above this
    /// parameter.
    /// </summary>
    [HttpGet("userroles/{id}")]
    public async Task<UserRoleResource> GetUserRoleById(GetUserRoleByIdRequest request, CancellationToken cancellationToken)
    {
        return ((await mediator.Request(request, cancellationToken)).UserRole);
    }
}
