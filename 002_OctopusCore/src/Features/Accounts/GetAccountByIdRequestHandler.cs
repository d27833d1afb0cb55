/*
 * Answers a get-account-by-id request by loading the space account with the id's string value and
 * turning it into a resource for the response. What happens for an unknown id is decided by the
 * store's GetAsync.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.Mapping;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Accounts
{
    public class GetAccountByIdRequestHandler : IHandleRequest<GetAccountByIdRequest, GetAccountByIdResponse>
    {
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountStore;
        readonly ICreateAccountResourceFromAccount resourceCreator;

        public GetAccountByIdRequestHandler(
            IReadOnlyDocumentStore<SpaceAccount, string> accountStore,
            ICreateAccountResourceFromAccount resourceCreator)
        {
            this.accountStore = accountStore;
            this.resourceCreator = resourceCreator;
        }

        public async Task<GetAccountByIdResponse> Handle(GetAccountByIdRequest request, CancellationToken cancellationToken)
        {
            var account = await accountStore.GetAsync(request.Id.Value, cancellationToken);

            // The same resource creator is used by the create and list handlers, so a fetched
            // account has the same shape as one returned from creation.
            return new GetAccountByIdResponse(resourceCreator.Create(account));
        }
    }
}
