/*
 * Creates a space-scoped Git credential from POST on either git-credentials or git-credentials/v1;
 * both routes reach one action, which sends the command through the mediator's Do and returns
 * Created with the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.Web.Controllers.GitCredentials.Spaces
{
    public class CreateGitCredentialController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public CreateGitCredentialController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("git-credentials")]
        [HttpPost("git-credentials/v1")]
        public async Task<CreatedResult<CreateGitCredentialResponse>> CreateGitCredential(CreateGitCredentialCommand command, CancellationToken cancellationToken)
        {
            var operation = await mediator.Do(command, cancellationToken);
            // The response object carries the links itself, so Self is read directly from it
            // rather than from a nested resource as the feed action does.
            return new CreatedResult<CreateGitCredentialResponse>(operation.Links["Self"].ToString(), operation);
        }
    }
}
