/*
 * Serves a single git credential by id over two GET routes that share one mediator request. The
 * unversioned route returns only the credential resource, while the /v1 route returns the full
 * response object.
 */
#nullable enable
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

// ReSharper disable RouteTemplates.MethodMissingRouteParameters
namespace CalvaDor.Web.Controllers.GitCredentials
{
    public class GetGitCredentialByIdController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public GetGitCredentialByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The unversioned route unwraps the response and returns just the GitCredential resource.
        /// </summary>
        [HttpGet("git-credentials/{id}")]
        public async Task<GitCredentialResource> GetGitCredentialById_Legacy(GetGitCredentialByIdRequest request, CancellationToken cancellationToken)
        {
            // The request and response types are given explicitly here, so the mediator call does
            // not rely on type inference.
            var response = await mediator.Request<GetGitCredentialByIdRequest, GetGitCredentialByIdResponse>(request, cancellationToken);
            return response.GitCredential;
        }

        /// <summary>
        /// The /v1 route returns the whole GetGitCredentialByIdResponse. Callers of the two routes
        /// therefore receive differently shaped JSON for the same credential.
        /// </summary>
        [HttpGet("git-credentials/{id}/v1")]
        public async Task<GetGitCredentialByIdResponse> GetGitCredentialById(GetGitCredentialByIdRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetGitCredentialByIdRequest, GetGitCredentialByIdResponse>(request, cancellationToken);
        }
    }
}
