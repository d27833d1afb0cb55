/*
 * Exposes a POST endpoint on a connection's recover path that forwards
 * RecoverGitHubAppConnectionCommand to the mediator and returns
 * RecoverGitHubAppConnectionResponse.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class RecoverGitHubAppConnectionController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public RecoverGitHubAppConnectionController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// Posting to a recover sub-path keeps this action apart from the GET, PUT and DELETE
        /// routes that share github/connections/{id}.
        /// </summary>
        [HttpPost("github/connections/{id}/recover")]
        public async Task<RecoverGitHubAppConnectionResponse> RecoverGitHubAppConnection([IgnoreBindParameter] RecoverGitHubAppConnectionCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do<RecoverGitHubAppConnectionCommand, RecoverGitHubAppConnectionResponse>(command, cancellationToken);
    }
}
