/*
 * Exposes a GET endpoint that runs GitHubAppInstallationUpdatedCommand through the mediator and
 * responds with a temporary redirect to the RedirectUri of the returned
 * GitHubAppInstallationUpdatedResponse.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class GitHubAppInstallationUpdatedController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GitHubAppInstallationUpdatedController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// The method declares ActionResult as its return type, but every call builds a
        /// RedirectResult, and a null or empty RedirectUri makes that constructor throw.
        /// </summary>
        [HttpGet("github/installations/updated")]
        public async Task<ActionResult> GitHubAppInstallationUpdated([IgnoreBindParameter] GitHubAppInstallationUpdatedCommand command,
            CancellationToken cancellationToken) =>
            new RedirectResult((await mediator.Do<GitHubAppInstallationUpdatedCommand, GitHubAppInstallationUpdatedResponse>(command, cancellationToken)).RedirectUri);
    }
}
