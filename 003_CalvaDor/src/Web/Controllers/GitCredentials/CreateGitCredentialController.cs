/*
 * Handles the POST that creates a Git credential. The bound command goes to the mediator, and the
 * handler's response is returned inside a created result whose location is the response's "Self"
 * link.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitCredentials.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.GitCredentials
{
    /// <summary>
    /// Routes come from the two attributes below, so the legacy path and the "/v1" path both run
    /// the same action.
    /// </summary>
    public  class CreateGitCredentialController :  SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public CreateGitCredentialController(IMediator mediator)
        {
            this.mediator = mediator;
        }
            
        [HttpPost("git-credentials")]
        [HttpPost("git-credentials/v1")]
        public async Task<CreatedResult<CreateGitCredentialResponse>> CreateGitCredential(CreateGitCredentialCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateGitCredentialCommand, CreateGitCredentialResponse>(command, cancellationToken);
            // The handler must put a "Self" entry in Links, because indexing a missing key throws
            // before any result is built.
            return new CreatedResult<CreateGitCredentialResponse>(response.Links["Self"].ToString(), response);
        }
    }
}
