/*
 * Returns a project summary either from the database or from a Git ref, and the route shape picks
 * which handler runs. Each action accepts its path with or without a trailing /v1 and passes the
 * bound request straight to the mediator.
 */
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects
{
    public class GetProjectSummaryController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectSummaryController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("projects/{projectId}/summary")]
        [HttpGet("projects/{projectId}/summary/v1")]
        public async Task<GetProjectSummaryInDatabaseResponse> GetProjectSummaryInDatabase(GetProjectSummaryInDatabaseRequest request, CancellationToken cancellationToken) =>
            await mediator.Request<GetProjectSummaryInDatabaseRequest, GetProjectSummaryInDatabaseResponse>(request, cancellationToken);

        /// <summary>
        /// An extra segment before summary selects this action. For example, projects/p1/summary
        /// goes to the database action, while projects/p1/main/summary binds gitRef to main and
        /// comes here.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/summary")]
        [HttpGet("projects/{projectId}/{gitRef}/summary/v1")]
        public async Task<GetProjectSummaryInGitResponse> GetProjectSummaryInGit(GetProjectSummaryInGitRequest request, CancellationToken cancellationToken) =>
            await mediator.Request<GetProjectSummaryInGitRequest, GetProjectSummaryInGitResponse>(request, cancellationToken);
    }
}
