/*
 * Exposes a PUT endpoint for a single connection that hands ModifyGitHubAppConnectionCommand to
 * the mediator's Do call and returns ModifyGitHubAppConnectionResponse unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class ModifyGitHubAppConnectionController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public ModifyGitHubAppConnectionController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// Uses the same {id} template as the GET and DELETE connection controllers, so only the
        /// PUT verb sends requests to this action.
        /// </summary>
        [HttpPut("github/connections/{id}")]
        public async Task<ModifyGitHubAppConnectionResponse> ModifyGitHubAppConnection([IgnoreBindParameter] ModifyGitHubAppConnectionCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do<ModifyGitHubAppConnectionCommand, ModifyGitHubAppConnectionResponse>(command, cancellationToken);
    }
}
