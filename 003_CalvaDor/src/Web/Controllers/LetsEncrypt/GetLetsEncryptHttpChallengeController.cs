using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.LetsEncrypt.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.LetsEncrypt
{
    // Not going through the normal authorization directives for the following reasons:
    // 1. This is anonymous access
    // 2. Lets encrypt does a server check from a dynamic number of IPs, and has no fixed output range
    // 3. Lets encrypt expects the HTTP response to come through as text/plain, but the server level anon filter doesn't allow this
    [ApiExplorerSettings(IgnoreApi = true)]
    [AllowAnonymous]
    public class GetLetsEncryptHttpChallengeController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetLetsEncryptHttpChallengeController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Rooted at the site root by the leading slash, so no API prefix applies; the ACME
        /// challenge path must match exactly.
        /// </summary>
        [HttpGet("/.well-known/acme-challenge/{token}")]
        public async Task<ContentResult> GetLetsEncryptHttpChallenge(GetLetsEncryptHttpChallengeRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetLetsEncryptHttpChallengeRequest, GetLetsEncryptHttpChallengeResponse>(request, cancellationToken);
            // Content returns the challenge as plain text, which the challenge check expects.
            return Content(response.Challenge);
        }
    }
}
