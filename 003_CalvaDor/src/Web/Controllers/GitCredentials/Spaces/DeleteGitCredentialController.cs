/*
 * Deletes a space-scoped Git credential through DELETE on git-credentials/{id} or its /v1 form;
 * both map to one action that forwards the command to the mediator's Do and returns its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitCredentials.Spaces
{
    public class DeleteGitCredentialController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public DeleteGitCredentialController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("git-credentials/{id}")]
        [HttpDelete("git-credentials/{id}/v1")]
        public async Task<DeleteGitCredentialResponse> DeleteGitCredential(DeleteGitCredentialCommand command, CancellationToken cancellationToken)
        {
            // Both routes return the same response type.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
