/*
 * Fetches one release by id: the bound request goes to the mediator's Request, and the Release
 * resource is unwrapped from the response.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    public class GetReleaseByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetReleaseByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Shares the releases/{id} template with the delete controller on the same base, and only
        /// the HTTP method keeps the two actions apart.
        /// </summary>
        [HttpGet("releases/{id}")]
        public async Task<ReleaseResource> GetReleaseById(GetReleaseByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetReleaseByIdRequest, GetReleaseByIdResponse>(request, cancellationToken);
            return response.Release;
        }
    }
}
