/*
 * Creates a user role by sending the command to the mediator, then returns the created role with
 * its self link as the location.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.UserRoles;

public class CreateUserRoleController : SystemScopedApiController
{
    readonly IMediator mediator;

    public CreateUserRoleController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("userroles")]
    public async Task<CreatedResult<UserRoleResource>> CreateUserRole(CreateUserRoleCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        // The location is the role's own self link from the response rather than a URL built in
        // this action.
        return Created(response.UserRole.Links["self"].ToString(), response.UserRole);
    }
}
