/*
 * Returns every project group through the store's full-table cache, mapped to resources and sorted
 * by name, with no paging or filtering.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Features.ProjectGroups.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectGroups
{
    public class GetAllProjectGroupsRequestHandler :
        IHandleRequest<GetAllProjectGroupsRequest, GetAllProjectGroupsResponse>
    {
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;

        public GetAllProjectGroupsRequestHandler(IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore)
        {
            this.projectGroupDocumentStore = projectGroupDocumentStore;
        }

        public async Task<GetAllProjectGroupsResponse> Handle(GetAllProjectGroupsRequest request, CancellationToken cancellationToken)
            => new(
               (await projectGroupDocumentStore.WithFullTableCache().Query()
                    .ToListAsync(cancellationToken))
                .Select(p => p.ToProjectGroupResource())
                .OrderBy(a => a.Name)
                .ToArray());
    }
}
