/*
 * Exposes a DELETE endpoint that forwards DeauthorizeGitHubAppCommand to the mediator's Do call
 * and returns the handler's DeauthorizeGitHubAppResponse unchanged as the response body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class DeauthorizeGitHubAppController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public DeauthorizeGitHubAppController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// Shares the template github/user/app/token with the GET endpoint of
        /// ExchangeGitHubAppCodeController, so only the HTTP verb decides which of the two
        /// controllers handles a call.
        /// </summary>
        [HttpDelete("github/user/app/token")]
        public async Task<DeauthorizeGitHubAppResponse> DeauthorizeGitHubApp([IgnoreBindParameter] DeauthorizeGitHubAppCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do<DeauthorizeGitHubAppCommand, DeauthorizeGitHubAppResponse>(command, cancellationToken);
    }
}
