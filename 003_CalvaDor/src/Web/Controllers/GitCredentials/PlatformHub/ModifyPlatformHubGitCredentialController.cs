/*
 * Handles PUT platformhub/git-credentials/{id} at system scope, forwarding the bound modify
 * command to the mediator's Do and returning the handler's response as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class ModifyPlatformHubGitCredentialController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public ModifyPlatformHubGitCredentialController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("platformhub/git-credentials/{id}")]
        public async Task<ModifyPlatformHubGitCredentialResponse> ModifyPlatformHubGitCredential(ModifyPlatformHubGitCredentialCommand command, CancellationToken cancellationToken)
        {
            // No Created wrapper here, unlike the create action, so the response reaches the
            // caller as the handler shaped it.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
