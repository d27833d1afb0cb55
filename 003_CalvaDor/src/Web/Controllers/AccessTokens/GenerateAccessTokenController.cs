/*
 * Exposes a system-scoped POST endpoint that hands a bound GenerateAccessTokenCommand to the
 * mediator and returns the response it produces.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.AccessTokens;

namespace CalvaDor.Web.Controllers.AccessTokens
{
    public class GenerateAccessTokenController : SystemScopedApiController
    {
        IMediator mediator;

        public GenerateAccessTokenController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The cancellation token is passed to mediator.Do together with the command.
        /// </summary>
        [HttpPost("users/access-token")]
        public async Task<GenerateAccessTokenResponse> GenerateAccessToken(GenerateAccessTokenCommand command, CancellationToken cancellationToken) => await mediator.Do(command, cancellationToken);
    }
}
