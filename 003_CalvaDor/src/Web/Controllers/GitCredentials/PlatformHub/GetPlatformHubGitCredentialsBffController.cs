/*
 * Lists PlatformHub git credentials by sending the bound request through the mediator and
 * returning the paginated collection taken from the response.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class GetPlatformHubGitCredentialsBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public GetPlatformHubGitCredentialsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("platformhub/git-credentials")]
        public async Task<PaginatedCollection<GitCredentialResource>> GetPlatformHubGitCredentialsBff(GetPlatformHubGitCredentialsBffRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // Only the GitCredentials collection is returned, not the response object that holds
            // it.
            return response.GitCredentials;
        }
    }
}
