/*
 * Lists space-scoped Git credentials two ways from one mediator request: the unversioned route
 * returns only the response's GitCredentials collection, and git-credentials/v1 returns the full
 * GetGitCredentialsResponse.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.GitCredentials.Spaces
{
    public class GetGitCredentialsController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public GetGitCredentialsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("git-credentials")]
        public async Task<ResourceCollection<GitCredentialResource>> GetGitCredentials_Legacy(GetGitCredentialsRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            // Only the ResourceCollection is sent; anything else on the response stays out of this
            // route's body.
            return result.GitCredentials;
        }

        [HttpGet("git-credentials/v1")]
        public async Task<GetGitCredentialsResponse> GetGitCredentials(GetGitCredentialsRequest request, CancellationToken cancellationToken)
        {
            // The /v1 route keeps the whole response, wrapper included.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
