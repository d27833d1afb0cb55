/*
 * Handles PUT platformhub/git-credentials/{id} by passing the bound modify command to the mediator
 * and returning the updated credential resource from the command's result.
 */
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.Web.Controllers.GitCredentials.PlatformHub
{
    public class ModifyPlatformHubGitCredentialBffController : SystemScopedBffController
    {
        private readonly IMediator mediator;

        public ModifyPlatformHubGitCredentialBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This route uses {id}, while the PlatformHub account modify route names its placeholder
        /// accountId.
        /// </summary>
        [HttpPut("platformhub/git-credentials/{id}")]
        public async Task<GitCredentialResource> ModifyPlatformHubGitCredentialBff(ModifyPlatformHubGitCredentialBffCommand command, CancellationToken cancellationToken)
        {
            var resource = await mediator.Do(command, cancellationToken);
            // The caller gets the bare GitCredential resource, while the space-scoped modify
            // endpoint returns its whole response.
            return resource.GitCredential;
        }
    }
}
