/*
 * Returns every account without paging or filtering. It reads the whole account table through the
 * full-table cache, converts each account to a resource, and sorts the resources by name before
 * returning them as an array.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.Mapping;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Extensions;

using ServerMessageContracts = CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Accounts
{
    public class GetAllAccountsRequestHandler :
        IHandleRequest<GetAllAccountsRequest, GetAllAccountsResponse>
    {
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly ICreateAccountResourceFromAccount resourceCreator;

        public GetAllAccountsRequestHandler(
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            ICreateAccountResourceFromAccount resourceCreator)
        {
            this.accountDocumentStore = accountDocumentStore;
            this.resourceCreator = resourceCreator;
        }

        public async Task<GetAllAccountsResponse> Handle(GetAllAccountsRequest request, CancellationToken cancellationToken)
        {
            // Sorting happens in memory after conversion, on the resource's Name, rather than in
            // the query, and ToArray below runs the ordering.
            var accounts = (await accountDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken))
                .Select(a => resourceCreator.Create(a))
                .OrderBy(a => a.Name);

            return new GetAllAccountsResponse(accounts.ToArray());
        }
    }
}
