/*
 * Returns one page of users as a paginated collection of user resources. The request's filter text
 * and service-account flag narrow a read-only query, and the matches are sorted by username. The
 * page and the total match count are then mapped and wrapped with links to the users index route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users;

class GetUsersRequestHandler : IHandleRequest<GetUsersRequest, GetUsersResponse>
{
    readonly IReadOnlyDocumentStore<Model.Users.User, UserId> userDocumentStore;
    readonly ICreateUserResourceFromUser userResourceCreator;

    public GetUsersRequestHandler(IReadOnlyDocumentStore<Model.Users.User, UserId> userDocumentStore,
                                  ICreateUserResourceFromUser userResourceCreator)
    {
        this.userDocumentStore = userDocumentStore;
        this.userResourceCreator = userResourceCreator;
    }

    public async Task<GetUsersResponse> Handle(GetUsersRequest request, CancellationToken cancellationToken)
    {
        // The literals 0 and 30 are handed to GetPaginationValues, which derives the skip and take
        // used both for the query and for the returned collection.
        var (skip, take) = request.GetPaginationValues(0, 30);
        // Ordering by username before paging keeps pages consistent between calls.
        // ToListWithCountAsync returns the requested slice and the total matching count together.
        var (users, total) = await userDocumentStore.Query()
            .AsNoTracking()
            .AsSplitQuery()
            .FilterByPartialMatch(request.Filter)
            .FilterByServiceAccount(request.IsServiceAccount)
            .OrderBy(user => user.Username)
            .ToListWithCountAsync(skip, take, cancellationToken);

        // The total, skip and take let the collection describe its position among all matches,
        // relative to the users index route.
        return new GetUsersResponse(users.Select(u => userResourceCreator.Create(u))
                .ToPaginatedCollection(Route.Api.ForSystem().Users.Index, skip, take, total, request));
    }
}
