/*
 * Serves PUT users/{id}. Route and body values are bound into a ModifyUserCommand and sent through
 * the mediator. The updated User from the response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users
{
    public class ModifyUserController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public ModifyUserController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut]
        [Route("users/{id}")]
        public async Task<UserResource> ModifyUser(ModifyUserCommand command, CancellationToken cancellationToken)
        {
            var modifyUserResponse = await mediator.Do<ModifyUserCommand, ModifyUserResponse>(command, cancellationToken);
            // Only the user resource is returned, giving clients the same shape as a GET on the
            // same route.
            return modifyUserResponse.User;
        }
    }
}
