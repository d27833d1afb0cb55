/*
 * Answers a paged query for user roles. It takes skip and take from the request, narrows the
 * stored roles by the requested ids and a partial name, and sorts them by name. It then fetches
 * one page along with the total match count. Each role is mapped to a resource and wrapped in a
 * paginated collection tied to the user roles index route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.UserRoles.Mapping;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles;

class GetUserRolesRequestHandler : IHandleRequest<GetUserRolesRequest, GetUserRolesResponse>
{
    readonly IReadOnlyDocumentStore<Core.Model.Users.UserRole, string> userRoleDocumentStore;
    readonly ICreateUserRoleResourceFromUserRole userRoleResourceCreator;

    public GetUserRolesRequestHandler(
        IReadOnlyDocumentStore<Model.Users.UserRole, string> userRoleDocumentStore,
        ICreateUserRoleResourceFromUserRole userRoleResourceCreator)
    {
        this.userRoleDocumentStore = userRoleDocumentStore;
        this.userRoleResourceCreator = userRoleResourceCreator;
    }

    public async Task<GetUserRolesResponse> Handle(GetUserRolesRequest request, CancellationToken cancellationToken)
    {
        var (skip, take) = request.GetPaginationValues();
        // Sorting by name before paging keeps page contents stable between calls. The count comes
        // back with the page and covers every matching role, so the collection can report totals
        // beyond this page.
        var (userRoles, totalResults) = await userRoleDocumentStore
            .Query()
            .FilterByIds(request.Ids.Select(id => id.Value).ToArray())
            .FilterByPartialName(request.PartialName)
            .OrderBy(x => x.Name)
            .ToListWithCountAsync(skip, take, cancellationToken);

        return new GetUserRolesResponse(
            userRoles
                .Select(u => userRoleResourceCreator.Create(u))
                .ToPaginatedCollection(Route.Api.ForSystem().UserRoles.Index, skip, take, totalResults, request));
    }
}
