/*
 * Lists scoped user roles from every space partition, one page at a time, and returns them mapped
 * to resources inside a paginated collection.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScopedUserRoles.Mapping;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles;

internal class GetScopedUserRolesRequestHandler : IHandleRequest<GetScopedUserRolesRequest, GetScopedUserRolesResponse>
{
    readonly IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRolesDocumentStore;

    public GetScopedUserRolesRequestHandler(IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRolesDocumentStore)
    {
        this.scopedUserRolesDocumentStore = scopedUserRolesDocumentStore;
    }

    public async Task<GetScopedUserRolesResponse> Handle(GetScopedUserRolesRequest request, CancellationToken cancellationToken)
    {
        // Skip and take come from the request's own paging values.
        var (skip, take) = request.GetPaginationValues();
        // Queries all partitions rather than only the current space. Ordering by space and then by
        // id gives a fixed sequence, so skip and take select consistent pages between calls when
        // nothing changes.
        var (foundResults, totalTask) = await scopedUserRolesDocumentStore
            .ForAllSpacePartitions()
            .Query()
            .OrderBy(i => i.SpaceId)
            .ThenBy(i => i.Id)
            .ToListWithCountAsync(skip, take, cancellationToken);

        // The count returned with the page, together with skip and take, lets the collection build
        // paging links at the index route.
        return new GetScopedUserRolesResponse(foundResults.Select(s => s.ToScopedUserRoleResource()).ToList()
            .ToPaginatedCollection(Route.Api.ForMixed().ScopedUserRoles.Index, skip, take, totalTask, request));
    }
}
