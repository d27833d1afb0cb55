/*
 * Serves DELETE platformhub/git-credentials/{id} at system scope by passing the bound command to
 * the mediator's Do and returning its response as the body, with no Created wrapper or reshaping.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class DeletePlatformHubGitCredentialController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public DeletePlatformHubGitCredentialController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("platformhub/git-credentials/{id}")]
        public async Task<DeletePlatformHubGitCredentialResponse> DeletePlatformHubGitCredential(DeletePlatformHubGitCredentialCommand command, CancellationToken cancellationToken)
        {
            // The request's cancellation token is handed on to the handler unchanged.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
