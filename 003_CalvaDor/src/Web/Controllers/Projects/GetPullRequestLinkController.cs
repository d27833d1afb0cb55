/*
 * Returns a pull request link for one project by sending the bound request to the mediator and
 * replying with its response as is. It sits on the space-scoped BFF base rather than the
 * default-space API base used by most controllers here.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects
{
    public class GetPullRequestLinkController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetPullRequestLinkController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/pull-request-link")]
        public async Task<GetPullRequestLinkResponse> GetPullRequestLink(GetPullRequestLinkRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetPullRequestLinkRequest, GetPullRequestLinkResponse>(request, cancellationToken);
        }
    }
}
