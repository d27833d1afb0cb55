/*
 * Looks up a single release by project and version through the mediator's Request and returns the
 * Release carried by the response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseByProjectAndVersionController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetReleaseByProjectAndVersionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both projectId and version come from single path segments, so a version string
        /// containing an unescaped slash would not match this template.
        /// </summary>
        [HttpGet("projects/{projectId}/releases/{version}")]
        public async Task<ReleaseResource> GetReleaseByProjectAndVersion(GetReleaseByProjectAndVersionRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleaseByProjectAndVersionRequest, GetReleaseByProjectAndVersionResponse>(request, cancellationToken);
            return response.Release;
        }
    }
}
