/*
 * Answers GET for one platform hub Git credential at system scope: the bound request goes to the
 * mediator's Request and the PlatformHubGitCredentialResource it yields is the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class GetPlatformHubGitCredentialByIdController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public GetPlatformHubGitCredentialByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("platformhub/git-credentials/{id}")]
        public async Task<PlatformHubGitCredentialResource> GetPlatformHubGitCredentialById(GetPlatformHubGitCredentialByIdRequest request, CancellationToken cancellationToken)
        {
            // Reads here go through the mediator's Request, while the create, modify and delete
            // actions in the document use Do.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
