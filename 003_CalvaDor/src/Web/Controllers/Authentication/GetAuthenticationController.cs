/*
 * Handles GET authentication by sending GetAuthenticationRequest through the mediator's Request
 * path and returning the AuthenticationResource held in its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Authentication.MessageContracts;
using Octopus.Core.Resources.Authentication;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Authentication
{
    public class GetAuthenticationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetAuthenticationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Open to unauthenticated callers, so whatever the handler puts in the resource is visible
        /// before sign-in.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("authentication")]
        public async Task<AuthenticationResource> GetAuthentication(GetAuthenticationRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);

            // Only the AuthenticationResource is returned; the rest of the response wrapper stays
            // on the server.
            return response.AuthenticationResource;
        }
    }
}
