/*
 * Lists the releases of a channel through the mediator's Request and returns the response's
 * Releases collection.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleasesForChannelController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetReleasesForChannelController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both templates reach this action. With the shorter form, the route supplies only the
        /// channel id; the project-scoped form also supplies projectId.
        /// </summary>
        [HttpGet("channels/{id}/releases")]
        [HttpGet("projects/{projectId}/channels/{id}/releases")]
        public async Task<ResourceCollection<ReleaseResource>> GetReleasesForChannel(GetReleasesForChannelRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleasesForChannelRequest, GetReleasesForChannelResponse>(request, cancellationToken);
            return response.Releases;
        }
    }
}
