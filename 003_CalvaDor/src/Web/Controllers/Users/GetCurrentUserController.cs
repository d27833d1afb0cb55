/*
 * Serves GET users/me by passing the bound request to the mediator and returning only the User
 * from the response.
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
    public class GetCurrentUserController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetCurrentUserController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal "me" outranks the users/{id} template in routing, so this action is never
        /// taken as a lookup of a user whose id is "me".
        /// </summary>
        [HttpGet]
        [Route("users/me")]
        public async Task<UserResource> GetCurrentUser(GetCurrentUserRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetCurrentUserRequest, GetCurrentUserResponse>(request, cancellationToken)).User;
        }
    }
}
