/*
 * Lists a user's authentication providers. The bound request goes through the mediator, and the
 * whole response object is returned to the client unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users
{
    public class GetUserAuthenticationProvidersController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetUserAuthenticationProvidersController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both routes reach this one action. On the shorter route no userId segment exists, so
        /// that value is left unset in the request and the handler receives it that way.
        /// </summary>
        [HttpGet]
        [Route("users/authentication")]
        [Route("users/authentication/{userId}")]
        public async Task<GetUserAuthenticationProvidersResponse> GetUserAuthenticationProviders(GetUserAuthenticationProvidersRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetUserAuthenticationProvidersRequest, GetUserAuthenticationProvidersResponse>(request, cancellationToken);
        }
    }
}
