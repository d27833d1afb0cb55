/*
 * Returns a single Platform Hub account as a resource. Handle checks the process-templates
 * licence, loads the account by id, and converts it through the shared account-to-resource mapper.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.Mapping;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Accounts.PlatformHub;

public class GetPlatformHubAccountByIdRequestHandler : IHandleRequest<GetPlatformHubAccountByIdRequest, PlatformHubAccountResource>
{
    private readonly IReadOnlyDocumentStore<PlatformHubAccount, string> accountDocumentStore;
    private readonly ICreateAccountResourceFromAccount createAccountResourceFromAccount;
    private readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public GetPlatformHubAccountByIdRequestHandler(IReadOnlyDocumentStore<PlatformHubAccount, string> accountDocumentStore,
        ICreateAccountResourceFromAccount createAccountResourceFromAccount,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.accountDocumentStore = accountDocumentStore;
        this.createAccountResourceFromAccount = createAccountResourceFromAccount;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<PlatformHubAccountResource> Handle(GetPlatformHubAccountByIdRequest request, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();
        
        // Lookup uses the raw string value of the AccountId. What happens when no document matches
        // is up to the store's GetAsync, because this handler adds no handling of its own.
        var account = await accountDocumentStore.GetAsync(request.Id.Value, cancellationToken);
        return createAccountResourceFromAccount.Create(account);
    }
}
