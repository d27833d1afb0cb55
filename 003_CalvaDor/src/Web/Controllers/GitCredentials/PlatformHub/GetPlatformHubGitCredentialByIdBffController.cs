/*
 * Handles GET platformhub/git-credentials/{id} by sending the bound request through the mediator
 * and returning the single credential resource from the response.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class GetPlatformHubGitCredentialByIdBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public GetPlatformHubGitCredentialByIdBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("platformhub/git-credentials/{id}")]
        public async Task<GitCredentialResource> GetPlatformHubGitCredentialByIdBff(GetPlatformHubGitCredentialByIdBffRequest request, CancellationToken cancellationToken)
        {
            // Request infers its type arguments from the request object, while the space-scoped
            // git credential reads spell them out.
            var response = await mediator.Request(request, cancellationToken);
            // Only the GitCredential property reaches the caller, and the rest of the response
            // wrapper is dropped.
            return response.GitCredential;
        }
    }
}
