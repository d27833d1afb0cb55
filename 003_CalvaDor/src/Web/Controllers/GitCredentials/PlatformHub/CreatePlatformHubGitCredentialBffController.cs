/*
 * Handles POST platformhub/git-credentials by passing the bound create command to the mediator and
 * returning the created credential resource from the command's result.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class CreatePlatformHubGitCredentialBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public CreatePlatformHubGitCredentialBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("platformhub/git-credentials")]
        public async Task<CreatedResult<GitCredentialResource>> CreatePlatformHubGitCredentialBff(CreatePlatformHubGitCredentialBffCommand command, CancellationToken cancellationToken)
        {
            // The mediator runs the command under the request's cancellation token before any
            // response is built.
            var resource = await mediator.Do(command, cancellationToken);
            // The location is left empty, and only GitCredential is taken from the result, while
            // the account endpoint reads a property named Resource.
            return new CreatedResult<GitCredentialResource>(string.Empty, resource.GitCredential);
        }
    }
}
