/*
 * Handles a DELETE to users/{id}. The route id and other request values are bound into a
 * DeleteUserCommand, which is sent through the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users
{
    public class DeleteUserController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public DeleteUserController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete]
        [Route("users/{id}")]
        public async Task DeleteUser(DeleteUserCommand command, CancellationToken cancellationToken)
        {
            // The DeleteUserResponse is awaited only so that any failure surfaces. It is then
            // discarded, so the action returns no body and the client sees only the status code.
            await mediator.Do<DeleteUserCommand, DeleteUserResponse>(command, cancellationToken);
        }
    }
}
