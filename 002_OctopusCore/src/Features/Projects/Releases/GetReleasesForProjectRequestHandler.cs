/*
 * Answers a paged request for one project's releases. It fills in paging defaults, loads the
 * project, then queries that project's releases, narrowed by a partial version search and ordered
 * newest assembled first. It wraps the page as a paginated collection tied to the project's
 * releases index route. The handler keeps no state beyond the two read-only stores.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Projects.Releases
{
    public class GetReleasesForProjectRequestHandler : IHandleRequest<GetReleasesForProjectRequest, GetReleasesForProjectResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<Model.Projects.Release, ReleaseId> releaseStore;

        public GetReleasesForProjectRequestHandler(IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Model.Projects.Release, ReleaseId> releaseStore)
        {
            this.projectStore = projectStore;
            this.releaseStore = releaseStore;
        }

        public async Task<GetReleasesForProjectResponse> Handle(GetReleasesForProjectRequest request, CancellationToken cancellationToken)
        {
            // When the request gives no paging values, the first 30 releases are returned,
            // starting at 0.
            var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: 30);

            // The project is loaded first because its Id drives the release filter and its SpaceId
            // and Id build the route below.
            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            // One query yields both the requested page and the total match count, which the
            // paginated collection needs for its paging links.
            var (releases, totalCount) = await releaseStore.Query()
                .Where(x => x.ProjectId == project.Id.ToProjectId())
                .SearchModelsByPartialVersion(request.SearchByVersion)
                .OrderByDescending(x => x.Assembled)
                .ToListWithCountAsync(skip, take, cancellationToken);


            var route = Route.Api.ForSpace(project.SpaceId).ForProject(project.Id.ToProjectId().ToProjectPath());
            // The anonymous object carries the project Id and search term alongside the route,
            // skip, take and total into the collection.
            return new GetReleasesForProjectResponse(
                releases.Select(r => r.ToReleaseResource())
                    .ToPaginatedCollection(
                        route.Releases.Index,
                        skip,
                        take,
                        totalCount,
                        new { project.Id, request.SearchByVersion }
                    )
            );
        }
    }
}
