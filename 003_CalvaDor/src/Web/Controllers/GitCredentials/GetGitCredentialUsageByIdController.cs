/*
 * Serves the usage details of one git credential by sending the bound request through the mediator
 * and returning the full response.
 */
#nullable enable
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.GitCredentials
{
    public class GetGitCredentialUsageByIdController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public GetGitCredentialUsageByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both the unversioned and the /v1 usage routes map here, so unlike get-by-id they return
        /// the same shape.
        /// </summary>
        [HttpGet("git-credentials/{id}/usage")]
        [HttpGet("git-credentials/{id}/usage/v1")]
        public async Task<GetGitCredentialUsageByIdResponse> GetGitCredentialUsageById(GetGitCredentialUsageByIdRequest request, CancellationToken cancellationToken)
        {
            // The type arguments are given explicitly, matching the other space-scoped git
            // credential reads.
            return await mediator.Request<GetGitCredentialUsageByIdRequest, GetGitCredentialUsageByIdResponse>(request, cancellationToken);
        }
    }
}
