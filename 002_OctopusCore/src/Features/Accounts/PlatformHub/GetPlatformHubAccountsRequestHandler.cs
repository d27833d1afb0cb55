/*
 * Lists Platform Hub accounts one page at a time. It checks the process-templates licence, filters
 * by partial name and account types, sorts by name, and fetches one page together with the total
 * count. Each account is mapped to a resource and the page is wrapped in a paginated collection.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Features.Accounts.Mapping;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Accounts.PlatformHub;

public class GetPlatformHubAccountsRequestHandler : IHandleRequest<GetPlatformHubAccountsRequest, PaginatedCollection<PlatformHubAccountResource>>
{
    /// <summary>
    /// Used when the request leaves Take unset.
    /// </summary>
    private const int DefaultPageSize = 30;
    private readonly IReadOnlyDocumentStore<PlatformHubAccount, string> accountDocumentStore;
    private readonly ICreateAccountResourceFromAccount createAccountResourceFromAccount;
    private readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public GetPlatformHubAccountsRequestHandler(IReadOnlyDocumentStore<PlatformHubAccount, string> accountDocumentStore,
        ICreateAccountResourceFromAccount createAccountResourceFromAccount,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.accountDocumentStore = accountDocumentStore;
        this.createAccountResourceFromAccount = createAccountResourceFromAccount;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }
    
    public async Task<PaginatedCollection<PlatformHubAccountResource>> Handle(GetPlatformHubAccountsRequest request, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();
        
        // With Take null, take is 30; with Take set to 5, take is 5.
        var take = request.Take.GetValueOrDefault(DefaultPageSize);
        
        // A null Skip becomes 0, so a request that sets neither Skip nor Take returns the first 30
        // accounts by name. totalResults counts every match, not only the returned page.
        var (accounts, totalResults) = await accountDocumentStore.Query()
            .FilterByPartialName(request.Name)
            .SearchByAccountTypes(request.AccountType)
            .OrderBy(account => account.Name)
            .ToListWithCountAsync(request.Skip.GetValueOrDefault(), take, cancellationToken);

        // The collection receives the requested page size, not the number of items actually
        // returned.
        return accounts
            .Select(createAccountResourceFromAccount.Create)
            .ToPaginatedCollection(take, totalResults);
    }
}
