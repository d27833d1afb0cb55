/*
 * Answers a paged query for project triggers across the store, optionally narrowed to the
 * request's runbooks and ordered by trigger id. One page and the total count are loaded together,
 * the feed filter polyfill runs over that page, and each trigger is then mapped to a resource
 * inside a paginated collection routed to the space's project-triggers index.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Results;
using CalvaDor.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Resources;
using Octopus.Core.Features.ProjectTriggers.Mapping;

namespace Octopus.Core.Features.ProjectTriggers
{
    class GetProjectTriggersRequestHandler : IHandleRequest<GetProjectTriggersRequest, GetProjectTriggersResponse>
    {
        readonly IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;
        readonly ICreateProjectTriggerResourceFromProjectTrigger resourceCreator;
        readonly IFeedFilterPolyfill feedFilterPolyFill;
        public GetProjectTriggersRequestHandler(IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore, ICreateProjectTriggerResourceFromProjectTrigger resourceCreator, IFeedFilterPolyfill feedFilterPolyFill)
        {
            this.projectTriggerDocumentStore = projectTriggerDocumentStore;
            this.resourceCreator = resourceCreator;
            this.feedFilterPolyFill = feedFilterPolyFill;
        }

        public async Task<GetProjectTriggersResponse> Handle(GetProjectTriggersRequest request, CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues();

            var (projectTriggers, total) = await projectTriggerDocumentStore.Query()
                .FilterByRunbookIds(request.Runbooks)
                .OrderBy(projectTrigger => projectTrigger.Id)
                .ToListWithCountAsync(skip, take,  cancellationToken);

            // Runs before mapping, on the current page only, so whatever it updates is what
            // resourceCreator.Create sees.
            await feedFilterPolyFill.TryToPolyfill(projectTriggers, cancellationToken);
            // The whole request is passed as the link parameters, so paging links carry its filter
            // values.
            return new GetProjectTriggersResponse(projectTriggers.Select(p => resourceCreator.Create(p)).ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).ProjectTriggers.Index, skip, take, total, request));
        }
        
    }
}
