/*
 * Lists the defects recorded against a release: the bound request, keyed by the route's releaseId,
 * goes through the mediator's Request, and the Defects collection is returned.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseDefectsController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetReleaseDefectsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This is the GET counterpart of the defect POST on the same releases/{releaseId}/defects
        /// template, and the method alone separates the two.
        /// </summary>
        [HttpGet("releases/{releaseId}/defects")]
        public async Task<ResourceCollection<DefectResource>> GetReleaseDefects(GetReleaseDefectsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleaseDefectsRequest, GetReleaseDefectsResponse>(request, cancellationToken);
            return response.Defects;
        }
    }
}
