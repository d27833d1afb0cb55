/*
 * Modifies a space-scoped Git credential on PUT to git-credentials/{id} or its /v1 form; one
 * action serves both, passing the command to the mediator's Do and returning the handler's
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitCredentials.Spaces
{
    public class ModifyGitCredentialController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public ModifyGitCredentialController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("git-credentials/{id}")]
        [HttpPut("git-credentials/{id}/v1")]
        public async Task<ModifyGitCredentialResponse> ModifyGitCredential(ModifyGitCredentialCommand command, CancellationToken cancellationToken)
        {
            // Both routes share this action and its response type.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
