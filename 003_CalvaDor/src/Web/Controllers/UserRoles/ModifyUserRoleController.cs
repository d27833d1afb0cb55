/*
 * Updates a user role through a PUT, sending the command to the mediator and returning the
 * UserRole from its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.UserRoles;

public class ModifyUserRoleController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyUserRoleController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("userroles/{id}")]
    public async Task<UserRoleResource?> ModifyUserRole(ModifyUserRoleCommand command, CancellationToken cancellationToken)
    {
        return (await mediator.Do(command, cancellationToken)).UserRole;
    }
}
