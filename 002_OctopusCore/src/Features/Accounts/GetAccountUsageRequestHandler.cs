/*
 * Builds the usage report for an account. It loads the account by id and hands it to the usage
 * service, whose resource becomes the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Accounts
{
    class GetAccountUsageRequestHandler :
        IHandleRequest<GetAccountUsageRequest, GetAccountUsageResponse>
    {
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly AccountUsageService spaceAccountUsageService;

        public GetAccountUsageRequestHandler(
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            AccountUsageService spaceAccountUsageService)
        {
            this.accountDocumentStore = accountDocumentStore;
            this.spaceAccountUsageService = spaceAccountUsageService;
        }

        public async Task<GetAccountUsageResponse> Handle(GetAccountUsageRequest request, CancellationToken cancellationToken)
        {
            var account = await accountDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            
            // The service is given the whole loaded account, not just its id, so the load above
            // has to succeed first.
            var result = await spaceAccountUsageService.BuildAccountUsageResource(account, cancellationToken);

            return new GetAccountUsageResponse(result);
        }
    }
}
