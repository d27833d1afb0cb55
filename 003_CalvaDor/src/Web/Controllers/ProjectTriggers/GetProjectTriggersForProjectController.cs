/*
 * Lists the triggers of one project, chosen by the projectId route value, and returns the
 * ProjectTriggers collection from the mediator's response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.ProjectTriggers
{
    public class GetProjectTriggersForProjectController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectTriggersForProjectController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Runbooks and RunbookTags are both passed to the binder attribute by nameof, so renames
        /// stay in step automatically; any other property that needs the same handling must be
        /// added to this list.
        /// </summary>
        [HttpGet("projects/{projectId}/triggers")]
        public async Task<ResourceCollection<Core.Resources.ProjectTriggerResource>> GetProjectTriggersForProject([StringDelimitedByCommaSupportEnabled(nameof(GetProjectTriggersForProjectRequest.Runbooks), nameof(GetProjectTriggersForProjectRequest.RunbookTags))]GetProjectTriggersForProjectRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            return result.ProjectTriggers;
        }
    }
}
