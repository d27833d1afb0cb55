/*
 * Lists the latest releases for one project from the BFF base by sending the bound request through
 * the mediator's Request and returning the Releases array from the response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetLatestReleasesForProjectController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetLatestReleasesForProjectController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// projectId is a required path segment, so a call without it does not match this route.
        /// </summary>
        [HttpGet("releases/latest/{projectId}")]
        public async Task<LatestReleaseResource[]> GetLatestReleasesForProject(GetLatestReleasesForProjectRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetLatestReleasesForProjectRequest, GetLatestReleasesForProjectResponse>(request, cancellationToken);
            return response.Releases;
        }
    }
}
