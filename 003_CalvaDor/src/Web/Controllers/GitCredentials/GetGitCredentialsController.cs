/*
 * Lists git credentials over two GET routes backed by the same mediator request. The unversioned
 * route returns only the resource collection, while the /v1 route returns the full response.
 */
#nullable enable
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.Web.Controllers.GitCredentials
{
    public class GetGitCredentialsController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public GetGitCredentialsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The unversioned route unwraps the response and returns a ResourceCollection of
        /// credentials.
        /// </summary>
        [HttpGet("git-credentials")]
        public async Task<ResourceCollection<GitCredentialResource>> GetGitCredentials_Legacy(GetGitCredentialsRequest request, CancellationToken cancellationToken)
        {
            // The request and response types are named explicitly, so the call binds to
            // GetGitCredentialsResponse whatever overloads the mediator offers.
            var response = await mediator.Request<GetGitCredentialsRequest, GetGitCredentialsResponse>(request, cancellationToken);
            return response.GitCredentials;
        }

        /// <summary>
        /// The /v1 route returns the whole response object, so any fields beyond the collection
        /// reach only callers of this route.
        /// </summary>
        [HttpGet("git-credentials/v1")]
        public async Task<GetGitCredentialsResponse> GetGitCredentials(GetGitCredentialsRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetGitCredentialsRequest, GetGitCredentialsResponse>(request, cancellationToken);
        }
    }
}
