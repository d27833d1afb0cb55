/*
 * Exposes a GET endpoint that runs ExchangeGitHubAppCodeCommand through the mediator and answers
 * with a temporary redirect to the RedirectUri the handler returns, not with a JSON body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class ExchangeGitHubAppCodeController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ExchangeGitHubAppCodeController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// The RedirectResult constructor rejects a null or empty URL, so if the handler gives no
        /// RedirectUri, the request fails instead of redirecting.
        /// </summary>
        [HttpGet("github/user/app/token")]
        public async Task<RedirectResult> ExchangeGitHubAppCode([IgnoreBindParameter] ExchangeGitHubAppCodeCommand command,
            CancellationToken cancellationToken)
            => new((await mediator.Do<ExchangeGitHubAppCodeCommand, ExchangeGitHubAppCodeResponse>(command, cancellationToken)).RedirectUri);
    }
}
