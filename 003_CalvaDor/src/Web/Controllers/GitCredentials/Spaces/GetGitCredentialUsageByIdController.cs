/*
 * Reports usage of a space-scoped Git credential: GET on git-credentials/{id}/usage and on its /v1
 * form both land in one action that sends the request through the mediator's Request and returns
 * the response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitCredentials.Spaces
{
    public class GetGitCredentialUsageByIdController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public GetGitCredentialUsageByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("git-credentials/{id}/usage")]
        [HttpGet("git-credentials/{id}/usage/v1")]
        public async Task<GetGitCredentialUsageByIdResponse> GetGitCredentialUsageById(GetGitCredentialUsageByIdRequest request, CancellationToken cancellationToken)
        {
            // Read-only, so Request is used rather than Do.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
