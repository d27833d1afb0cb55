/*
 * Provides an experimental, space-scoped GET that returns project summaries as a bare list. The
 * mediator's response wrapper is unwrapped, so callers receive only its ProjectSummaries
 * collection. The Ids property may arrive comma-delimited, and the action carries the same Project
 * data-version cache attribute as the BFF variant.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Model.Projects;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Projects
{
    [ExperimentalApi]
    public class GetAllProjectSummariesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllProjectSummariesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/experimental/summaries")]
        [DataVersionCacheEnabled(typeof(Project))]
        public async Task<IReadOnlyList<ProjectSummaryResponse>> GetAllProjectSummaries([StringDelimitedByCommaSupportEnabled(nameof(GetAllProjectSummariesRequest.Ids))] GetAllProjectSummariesRequest request, CancellationToken cancellationToken) => 
            (await mediator.Request<GetAllProjectSummariesRequest, GetAllProjectSummariesResponse>(request, cancellationToken)).ProjectSummaries;
    }
}
