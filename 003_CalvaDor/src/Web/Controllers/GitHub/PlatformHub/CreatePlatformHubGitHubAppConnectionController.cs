/*
 * Exposes a POST endpoint that creates a connection through the mediator and answers with a
 * created response carrying the new GitHubAppConnectionId. The controller imports both the
 * platform hub and the general GitHub contract namespaces.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace CalvaDor.Web.Controllers.GitHub.PlatformHub
{
    [ExperimentalApi]
    public class CreatePlatformHubGitHubAppConnectionController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public CreatePlatformHubGitHubAppConnectionController(IMediator mediator) =>
            this.mediator = mediator;

        [HttpPost("platformhub/github/connections")]
        public async Task<CreatedResult<GitHubAppConnectionId>> CreatePlatformHubGitHubAppConnection([IgnoreBindParameter] CreatePlatformHubGitHubAppConnectionCommand command,
            CancellationToken cancellationToken)
        {
            // The handler returns only the new id, not the full connection, so that id is all the
            // created response carries in its body.
            var id = await mediator.Do<CreatePlatformHubGitHubAppConnectionCommand, GitHubAppConnectionId>(command, cancellationToken);
            // The location path embeds the id's string form, so an id that formats as abc123 gives
            // ~/api/platformhub/github/connections/abc123.
            return Created($"~/api/platformhub/github/connections/{id}", id);
        }
    }
}
