/*
 * Lists the releases of one project through the mediator's Request and returns the response's
 * Releases collection.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleasesForProjectController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetReleasesForProjectController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Unlike the BFF latest-releases route, this route nests under projects/{projectId} and
        /// returns a ResourceCollection rather than an array.
        /// </summary>
        [HttpGet("projects/{projectId}/releases")]
        public async Task<ResourceCollection<ReleaseResource>> GetReleasesForProject(GetReleasesForProjectRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleasesForProjectRequest, GetReleasesForProjectResponse>(request, cancellationToken);
            return response.Releases;
        }
    }
}
