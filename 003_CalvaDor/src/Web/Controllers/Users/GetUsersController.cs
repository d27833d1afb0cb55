/*
 * Serves GET users by sending the bound request through the mediator. Only the Users collection is
 * returned from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users
{
    public class GetUsersController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetUsersController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet]
        [Route("users")]
        public async Task<ResourceCollection<UserResource>> GetUsers(GetUsersRequest request, CancellationToken cancellationToken)
        {
            // The result is a ResourceCollection rather than the bare array that users/all
            // returns. The two list endpoints therefore give clients differently shaped bodies.
            return (await mediator.Request<GetUsersRequest, GetUsersResponse>(request, cancellationToken)).Users;
        }
    }
}
