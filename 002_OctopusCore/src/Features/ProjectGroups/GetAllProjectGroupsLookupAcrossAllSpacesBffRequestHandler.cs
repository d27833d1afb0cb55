/*
 * Answers a lookup request for project groups across every space partition, returning only Id,
 * Name and SpaceId for each group. When the request carries any ids, those groups are fetched
 * directly and both space filters are ignored. Otherwise the whole cross-space query is used,
 * optionally narrowed to one space or away from one space. Either way the groups are sorted by
 * name before being projected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectGroups
{
    public class GetAllProjectGroupsLookupAcrossAllSpacesBffRequestHandler :
        IHandleRequest<GetAllProjectGroupsLookupAcrossAllSpacesBffRequest, GetAllProjectGroupsLookupAcrossAllSpacesBffResponse>
    {
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;

        public GetAllProjectGroupsLookupAcrossAllSpacesBffRequestHandler(IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore)
        {
            this.projectGroupDocumentStore = projectGroupDocumentStore;
        }

        public async Task<GetAllProjectGroupsLookupAcrossAllSpacesBffResponse> Handle(GetAllProjectGroupsLookupAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
        {
            IReadOnlyList<ProjectGroup> projectGroups;
            // Ids defaults to an empty array, but null is also checked so that a request with null
            // Ids falls through to the query branch.
            if (request.Ids != null && request.Ids.Any())
            {
                projectGroups = await projectGroupDocumentStore.ForAllSpacePartitions()
                    .TryGetManyAsync(request.Ids, cancellationToken);
            }
            else
            {
                var query = projectGroupDocumentStore.ForAllSpacePartitions().Query();
                if (!string.IsNullOrEmpty(request.FilterBySpace))
                    query = query.Where(pg => pg.SpaceId == request.FilterBySpace.ToSpaceId());
                if (!string.IsNullOrEmpty(request.FilterByExcludedSpace))
                    query = query.Where(pg => pg.SpaceId != request.FilterByExcludedSpace.ToSpaceId());
                projectGroups = query.ToList();
            }

            var results = projectGroups
                .OrderBy(x => x.Name)
                .Select(pg => new ProjectGroupLookup
                {
                    Id = pg.Id,
                    Name = pg.Name,
                    SpaceId = pg.SpaceId
                });

            return new GetAllProjectGroupsLookupAcrossAllSpacesBffResponse(results.ToArray());
        }
    }
}
