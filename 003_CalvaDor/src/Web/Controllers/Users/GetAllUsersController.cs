/*
 * Serves GET users/all by sending the bound request through the mediator as a query. Only the
 * response's Users array reaches the client.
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
    public class GetAllUsersController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetAllUsersController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// ASP.NET Core routing ranks the literal segment "all" above the {id} parameter of
        /// GetUserByIdController. This path is therefore not read as a user id.
        /// </summary>
        [HttpGet]
        [Route("users/all")]
        public async Task<UserResource[]> GetAllUsers(GetAllUsersRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetAllUsersRequest, GetAllUsersResponse>(request, cancellationToken)).Users;
        }
    }
}
