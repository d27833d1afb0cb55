/*
 * Serves a Git compatibility report for one project by passing the bound request to the mediator
 * and returning its response as is.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects
{
    public class GetProjectGitCompatibilityController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectGitCompatibilityController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/git/compatibility-report")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<GetProjectGitCompatibilityResponse> GetProjectGitCompatibility(GetProjectGitCompatibilityRequest request, CancellationToken cancellationToken) =>
            await mediator.Request<GetProjectGitCompatibilityRequest, GetProjectGitCompatibilityResponse>(request, cancellationToken);
    }
}
