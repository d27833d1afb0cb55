/*
 * Lists a project's runbook snapshots one page at a time, most recently assembled first,
 * optionally narrowed by a partial name match. The project is loaded first. It supplies the id
 * used in the filter and the space and project path used to build the paging links.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace Octopus.Core.Features.RunbookSnapshots
{
    internal class GetRunbookSnapshotsForProjectRequestHandler : IHandleRequest<GetRunbookSnapshotsForProjectRequest, GetRunbookSnapshotsForProjectResponse>
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        private readonly IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotStore;
        
        public GetRunbookSnapshotsForProjectRequestHandler(
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotStore)
        {
            this.projectStore = projectStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
        }

        public async Task<GetRunbookSnapshotsForProjectResponse> Handle(GetRunbookSnapshotsForProjectRequest request, CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues();
            // ProjectId.Value is the string key the project store expects. From here on, the
            // loaded project's Id, not the request value, feeds both the query and the route.
            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            // Filtering by project and name happens before the descending sort on Assembled, and
            // skip and take apply last. For example, skip 20 and take 10 returns the 21st to 30th
            // most recently assembled matching snapshots.
            var (docs, count) = await runbookSnapshotStore
                .Query()
                .Where(x => x.ProjectId == project.Id.ToProjectId())
                .FilterByPartialName(request.SearchByName)
                .OrderByDescending(x => x.Assembled)
                .ToListWithCountAsync(skip, take, cancellationToken);

            // An anonymous object with ProjectId and Name goes into ToPaginatedCollection where
            // the other handlers pass the request. It carries the project id and the search text
            // instead of the whole request.
            return new GetRunbookSnapshotsForProjectResponse(docs
                .Select(r => r.ToRunbookSnapshotResource())
                    .ToPaginatedCollection(
                        Route.Api.ForSpace(project.SpaceId)
                            .ForProject(project.Id.ToProjectId().ToProjectPath())
                            .RunbookSnapshots.GetSnapshotsByName, skip, take, count, new {ProjectId = project.Id, Name = request.SearchByName}));
        }
    }
}
