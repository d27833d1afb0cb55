/*
 * Handles DELETE platformhub/git-credentials/{id} by passing the bound delete command to the
 * mediator and returning its response object.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class DeletePlatformHubGitCredentialBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public DeletePlatformHubGitCredentialBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("platformhub/git-credentials/{id}")]
        public async Task<DeletePlatformHubGitCredentialBffResponse> DeletePlatformHubGitCredentialBff(DeletePlatformHubGitCredentialBffCommand command, CancellationToken cancellationToken)
        {
            // The mediator's response is passed straight through, the same way the PlatformHub
            // account delete endpoint does.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
