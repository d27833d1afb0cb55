/*
 * Lists platform hub Git credentials at system scope; the bound request is passed to the
 * mediator's Request and the PaginatedCollection it returns is sent back as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class GetPlatformHubGitCredentialsController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetPlatformHubGitCredentialsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("platformhub/git-credentials")]
        public async Task<PaginatedCollection<PlatformHubGitCredentialResource>> GetPlatformHubGitCredentials(GetPlatformHubGitCredentialsRequest request, CancellationToken cancellationToken)
        {
            // Paging values travel in the bound request to the handler; this action neither reads
            // nor changes them.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
