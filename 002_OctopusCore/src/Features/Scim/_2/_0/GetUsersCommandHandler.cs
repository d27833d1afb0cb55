/*
 * Answers a SCIM list-users request. It counts the request, builds a read-only query over the user
 * store narrowed by the request's SCIM filter for the given identity provider, then fetches one
 * page and the total match count in one call. Each user on the page is mapped into a SCIM resource
 * carrying its id as a string.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Scim.Metrics;
using Octopus.Core.Features.Scim._2._0.Filtering;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Scim._2._0;

internal class GetUsersCommandHandler(IReadOnlyDocumentStore<User, UserId> userDocumentStore,
                                      IScimProviderConfiguration scimProviderConfiguration,
                                      IScimApiMetricCollector apiMetricCollector)
    : ScimHandleCommand<GetUsersCommand, GetUsersResponse>(scimProviderConfiguration)
{
    private readonly IScimApiMetricCollector apiMetricCollector = apiMetricCollector;
    private readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore = userDocumentStore;

    public override async Task<GetUsersResponse> HandleCore(GetUsersCommand request, CancellationToken cancellationToken)
    {
        apiMetricCollector.IncrementGetRequestCount();
        // Nothing loaded here is saved, so the query runs without change tracking, and the filter
        // is applied before paging so the count reflects only matching users.
        var queryable = userDocumentStore.Query()
                                         .AsNoTracking()
                                         .AsSplitQuery()
                                         .ApplyFilter(request.Filter, request.IdentityProvider);

        var (startIndex, skip, take) = request.GetPaginationValues();

        // Ordering by username gives a fixed order, so the same skip and take pick the same page
        // from call to call.
        var (users, count) = await queryable.OrderBy(user => user.Username)
                                                          .ToListWithCountAsync(skip, take, cancellationToken);

        // ItemsPerPage reports the requested page size (take), not how many users came back. So a
        // last page holding 3 users with take 10 still reports 10.
        return new GetUsersResponse
        {
            TotalResults = count,
            ItemsPerPage = take,
            StartIndex = startIndex,
            Resources = users.Select(user => new ScimUserWithId(user.Id.Value.ToString(), user.Username)
                             {
                                 DisplayName = user.DisplayName,
                                 Active = user.IsActive,
                                 ExternalId = user.GetScimExternalId(request.IdentityProvider),
                                 Emails = user.GetScimEmails()
                             })
                             .ToList()
        };
    }
}
