/*
 * Deletes a user role by sending the command to the mediator. The action returns a plain Task, so
 * no body is produced from the mediator's result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserRoles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.UserRoles;

public class DeleteUserRoleController : SystemScopedApiController
{
    readonly IMediator mediator;

    public DeleteUserRoleController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The id segment is required by this route template.
    /// </summary>
    [HttpDelete("userroles/{id}")]
    public async Task DeleteUserRole(DeleteUserRoleCommand command, CancellationToken cancellationToken)
    {
        await mediator.Do(command, cancellationToken);
    }
}
