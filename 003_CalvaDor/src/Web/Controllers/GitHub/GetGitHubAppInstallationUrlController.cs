/*
 * Exposes a GET endpoint that asks the mediator for GetGitHubAppInstallationUrlResponse and sends
 * the caller a temporary redirect to its RedirectUrl, so a browser following the link lands on
 * that address directly.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class GetGitHubAppInstallationUrlController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetGitHubAppInstallationUrlController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// Reads RedirectUrl through a Request call, whereas the command-based redirect controllers
        /// call Do and read RedirectUri.
        /// </summary>
        [HttpGet("github/accounts/install-url")]
        public async Task<RedirectResult> GetGitHubAppInstallationUrl([IgnoreBindParameter] GetGitHubAppInstallationUrlRequest request,
            CancellationToken cancellationToken)
            => new((await mediator.Request<GetGitHubAppInstallationUrlRequest, GetGitHubAppInstallationUrlResponse>(request, cancellationToken)).RedirectUrl);
    }
}
