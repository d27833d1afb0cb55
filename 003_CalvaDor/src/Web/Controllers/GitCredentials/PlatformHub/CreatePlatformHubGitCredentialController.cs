/*
 * Exposes a system-scoped POST that creates a platform hub Git credential: the bound command goes
 * to the mediator's Do, and the reply is a Created result wrapping the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class CreatePlatformHubGitCredentialController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public CreatePlatformHubGitCredentialController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("platformhub/git-credentials")]
        public async Task<CreatedResult<CreatePlatformHubGitCredentialResponse>> CreatePlatformHubGitCredential(CreatePlatformHubGitCredentialCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // The location is built by hand from the response Id, so an Id of X yields
            // api/platformhub/git-credentials/X with no Self link involved.
            return new CreatedResult<CreatePlatformHubGitCredentialResponse>($"api/platformhub/git-credentials/{response.Id}", response);
        }
    }
}
