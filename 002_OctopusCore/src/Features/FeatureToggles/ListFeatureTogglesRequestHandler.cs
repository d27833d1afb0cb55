/*
 * Lists one project's feature toggles within a space as a page sorted by name, with the total
 * match count. It first loads the project, then filters toggles by space, project and partial
 * name, pages them, and maps them to resources.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.FeatureToggles;

namespace Octopus.Core.Features.FeatureToggles
{
    public class ListFeatureTogglesRequestHandler : IHandleRequest<ListFeatureTogglesRequest, PaginatedCollection<FeatureToggleResource>>
    {
        readonly IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> toggleDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly ICreateFeatureToggleResourceFromFeatureToggle resourceCreator;
        
        public ListFeatureTogglesRequestHandler(IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> toggleDocumentStore, 
            IReadOnlyDocumentStore<Project, string> projectStore,
            ICreateFeatureToggleResourceFromFeatureToggle resourceCreator)
        {
            this.toggleDocumentStore = toggleDocumentStore;
            this.projectStore = projectStore;
            this.resourceCreator = resourceCreator;
        }

        public async Task<PaginatedCollection<FeatureToggleResource>> Handle(ListFeatureTogglesRequest request, CancellationToken cancellationToken)
        {
            // The returned project is discarded, so only the lookup matters here, and it finishes
            // before any toggle is queried.
            _ = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);

            // Sorting by name comes before paging, so Skip and Take select a consistent slice, and
            // totalMatches comes from the same filtered query.
            var (toggles, totalMatches) = await toggleDocumentStore.Query()
                .Where(x => x.SpaceId == request.SpaceId && x.ProjectId == request.ProjectId)
                .FilterByPartialName(request.PartialName)
                .OrderBy(x => x.Name)
                .ToListWithCountAsync(request.Skip, request.Take, cancellationToken);

            // The page size passed on is request.Take, not the number of toggles actually
            // returned.
            return resourceCreator.CreateMany(toggles)
                .ToPaginatedCollection(request.Take, totalMatches);
        }
    }
}
