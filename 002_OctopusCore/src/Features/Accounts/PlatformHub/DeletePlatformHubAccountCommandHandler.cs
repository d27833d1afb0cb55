/*
 * Deletes a Platform Hub account. Handle checks the process-templates licence, loads the account
 * by id, removes it and returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Accounts.PlatformHub;

public class DeletePlatformHubAccountCommandHandler : IHandleCommand<DeletePlatformHubAccountCommand, DeletePlatformHubAccountResponse>
{
    private readonly IDocumentStore<PlatformHubAccount, string> accountDocumentStore;
    private readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;
    
    public DeletePlatformHubAccountCommandHandler(IDocumentStore<PlatformHubAccount, string> accountDocumentStore,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.accountDocumentStore = accountDocumentStore;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }
    
    public async Task<DeletePlatformHubAccountResponse> Handle(DeletePlatformHubAccountCommand command, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();
        
        // The account is loaded first so that Remove receives the document itself rather than only
        // its id. The meaning of the third argument is left to the store.
        var account = await accountDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        await accountDocumentStore.Remove(account, cancellationToken, true);
        
        return new DeletePlatformHubAccountResponse();
    }
}
