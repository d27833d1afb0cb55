/*
 * Returns one project resource for a route id by sending the bound request to the mediator and
 * unwrapping ProjectResource from its response. Both actions use the same request, handler and
 * result; the second one only accepts an extra trailing segment.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects
{
    public class GetProjectByIdOrSlugController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectByIdOrSlugController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}")]
        public async Task<ProjectResource> GetProjectByIdOrSlug(GetProjectByIdOrSlugRequest request, CancellationToken cancellationToken) =>
            (await mediator.Request<GetProjectByIdOrSlugRequest, GetProjectByIdOrSlugResponse>(request, cancellationToken)).ProjectResource;

        /// <summary>
        /// Endpoint routing ranks literal segments above parameters. So paths on this base such as
        /// projects/p1/logo or projects/p1/metadata still reach their own actions instead of
        /// landing here.
        /// </summary>
        [HttpGet("projects/{projectId}/{unusedGitRef}")]
        public async Task<ProjectResource> GetProjectByIdOrSlug_Legacy(GetProjectByIdOrSlugRequest request, CancellationToken cancellationToken) =>
            (await mediator.Request<GetProjectByIdOrSlugRequest, GetProjectByIdOrSlugResponse>(request, cancellationToken)).ProjectResource;
    }
}
