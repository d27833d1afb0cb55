/*
 * Reports a release's progression as the LifecycleProgressionResource that the mediator's Request
 * returns in the response's ReleaseProgression property.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseProgressionController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetReleaseProgressionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Read-only like the other GET endpoints: it uses Request rather than Do, while the
        /// create, delete and modify actions in these controllers go through Do.
        /// </summary>
        [HttpGet("releases/{releaseId}/progression")]
        public async Task<LifecycleProgressionResource> GetReleaseProgression(GetReleaseProgressionRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleaseProgressionRequest, GetReleaseProgressionResponse>(request, cancellationToken);
            return response.ReleaseProgression;
        }
    }
}
