/*
 * Serves one space-scoped Git credential by id in two shapes from the same mediator request. The
 * unversioned route unwraps the response and returns only its GitCredential, while the /v1 route
 * returns the whole GetGitCredentialByIdResponse.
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
    public class GetGitCredentialByIdController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public GetGitCredentialByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("git-credentials/{id}")]
        public async Task<GitCredentialResource> GetGitCredentialById_Legacy(GetGitCredentialByIdRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            // Every other member of the response is dropped for callers of the unversioned route.
            return result.GitCredential;
        }

        [HttpGet("git-credentials/{id}/v1")]
        public async Task<GetGitCredentialByIdResponse> GetGitCredentialById(GetGitCredentialByIdRequest request, CancellationToken cancellationToken)
        {
            // The full response goes out, so /v1 callers get every member the handler sets.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
