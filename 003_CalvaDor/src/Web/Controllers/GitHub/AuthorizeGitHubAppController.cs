/*
 * Serves a GET on the GitHub app authorize route. The query-bound request goes through the
 * mediator, and the caller is redirected to the URI the handler returns, so the browser is sent to
 * that address instead of receiving a body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class AuthorizeGitHubAppController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public AuthorizeGitHubAppController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("github/user/app/authorize")]
        public async Task<RedirectResult> AuthorizeGitHubApp(AuthorizeGitHubAppRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<AuthorizeGitHubAppRequest, AuthorizeGitHubAppResponse>(request, cancellationToken);
            return new RedirectResult(response.AuthorizeUri);
        }
    }
}
