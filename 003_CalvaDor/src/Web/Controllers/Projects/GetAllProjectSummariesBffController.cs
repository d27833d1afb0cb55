/*
 * Serves the space-scoped GET for project summaries: the bound request goes straight to the
 * mediator, and its response is the reply with no reshaping. It shares the projects/summaries
 * template with the all-spaces BFF controller. It differs in its space-scoped base and in carrying
 * the data-version cache attribute keyed to Project.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Infrastructure.Binders;
using Octopus.Core.Model.Projects;


namespace CalvaDor.Web.Controllers.Projects
{
    public class GetAllProjectSummariesBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetAllProjectSummariesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/summaries")]
        [DataVersionCacheEnabled(typeof(Project))]
        public async Task<GetAllProjectSummariesBffResponse> GetAllProjectSummariesBff([StringDelimitedByCommaSupportEnabled(nameof(GetAllProjectSummariesBffRequest.Ids))] GetAllProjectSummariesBffRequest request, CancellationToken cancellationToken) =>
            await mediator.Request<GetAllProjectSummariesBffRequest, GetAllProjectSummariesBffResponse>(request, cancellationToken);
    }
}
