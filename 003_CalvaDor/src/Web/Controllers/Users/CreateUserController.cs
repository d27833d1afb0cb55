/*
 * Exposes user creation over HTTP: a POST to users binds the body into a CreateUserCommand and
 * passes it to the mediator. The UserResource it returns is sent back as a 201 Created result.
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
    public class CreateUserController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public CreateUserController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost]
        [Route("users")]
        public async Task<CreatedResult<UserResource>> CreateUser(CreateUserCommand command, CancellationToken cancellationToken)
        {
            var resource = await mediator.Do<CreateUserCommand, UserResource>(command, cancellationToken);
            // The Location value is taken from the resource's "Self" link, so the handler's result
            // must carry that key. The link is passed through Url.Content before use.
            return Created(Url.Content(resource.Links["Self"].ToString()), resource);
        }
    }
}
