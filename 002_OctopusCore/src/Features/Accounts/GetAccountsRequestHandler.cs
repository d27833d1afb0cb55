/*
 * Lists accounts one page at a time. It builds a query filtered by partial name and account type
 * and sorted by name, then works out skip and take from the request. One page is fetched together
 * with the total count. Each account becomes a resource, wrapped in a paginated collection linked
 * to the space's accounts index route.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.Mapping;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Routes;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;

namespace Octopus.Core.Features.Accounts
{
    class GetAccountsRequestHandler :
        IHandleRequest<GetAccountsRequest, GetAccountsResponse>
    {
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly ICreateAccountResourceFromAccount resourceCreator;

        public GetAccountsRequestHandler(
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            ICreateAccountResourceFromAccount resourceCreator)
        {
            this.accountDocumentStore = accountDocumentStore;
            this.resourceCreator = resourceCreator;
        }

        public async Task<GetAccountsResponse> Handle(GetAccountsRequest request, CancellationToken cancellationToken)
        {
            // The filters are applied before the sort, and skip and take come after both, so each
            // page is a slice of the filtered, name-ordered list.
            var accountsQuery = accountDocumentStore
                                .Query()
                                .FilterByPartialName(request.PartialName)
                                .SearchByAccountTypes(request.AccountType)
                                .OrderBy(a => a.Name);

            // The values 0 and 30 are passed to the pagination helper as the fallback skip and
            // take.
            var (skip, take) = request.GetPaginationValues(0, 30);

            // Page and total come back from one call, so the total counts every filtered match,
            // not just the rows on this page.
            var (accounts, totalResults) = await accountsQuery.ToListWithCountAsync(skip, take, cancellationToken);

            return new GetAccountsResponse(
                accounts.Select(a => resourceCreator.Create(a)).ToPaginatedCollection(
                    Route.Api.ForSpace(request.SpaceId).Accounts.Index,
                    skip,
                    take,
                    totalResults,
                    request));
        }
    }
}
