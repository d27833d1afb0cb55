/*
 * Lists releases without a project or channel in the route, returning the ResourceCollection of
 * ReleaseResource obtained through the mediator's Request.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleasesController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetReleasesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Shares the releases template with the create endpoint, and GET versus POST keeps the two
        /// apart. Any filtering comes only from what binds into GetReleasesRequest.
        /// </summary>
        [HttpGet("releases")]
        public async Task<ResourceCollection<ReleaseResource>> GetReleases(GetReleasesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleasesRequest, GetReleasesResponse>(request, cancellationToken);
            return response.Releases;
        }
    }
}
