/*
 * Handles deletion of a git credential through SpaceScopedApiController, passing the bound delete
 * command to the mediator and returning its response unchanged.
 */
#nullable enable
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitCredentials
{
    public class DeleteGitCredentialController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public DeleteGitCredentialController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The unversioned route and the /v1 route both map to this single action, so the two
        /// behave identically.
        /// </summary>
        [HttpDelete("git-credentials/{id}")]
        [HttpDelete("git-credentials/{id}/v1")]
        public async Task<DeleteGitCredentialResponse> DeleteGitCredential(DeleteGitCredentialCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
