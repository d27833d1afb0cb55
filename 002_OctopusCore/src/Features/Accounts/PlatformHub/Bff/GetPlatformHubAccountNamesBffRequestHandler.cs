/*
 * Handles a request for the names of platform hub accounts with given ids. It runs the process
 * templates license check and then reads the matching accounts from the store with permission
 * checks bypassed. It returns each account only as an id and name pair.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts.Bff;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Features.ProcessTemplates;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Accounts.PlatformHub.Bff;

public class GetPlatformHubAccountNamesBffRequestHandler : IHandleRequest<GetPlatformHubAccountNamesBffRequest, GetPlatformHubAccountNamesBffResponse>
{
    readonly IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountStore;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public GetPlatformHubAccountNamesBffRequestHandler(IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountStore, ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.platformHubAccountStore = platformHubAccountStore;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<GetPlatformHubAccountNamesBffResponse> Handle(GetPlatformHubAccountNamesBffRequest request, CancellationToken cancellationToken)
    {
        // Needed because we aren't checking the permissions in AsUserWithAllPermissions
        // Anyone with process template consumer role should be able to see the account names
        processTemplatesLicenseChecker.CheckProcessTemplates();

        // GetManyAsync takes the ids straight from the request, and the string given to
        // AsUserWithAllPermissions records why permission checks are skipped for this read.
        var assets = await platformHubAccountStore
                           .AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                           .GetManyAsync(request.Ids, cancellationToken);
        
         // The pairs follow the order in which the store returns the accounts.
         return new GetPlatformHubAccountNamesBffResponse(
             assets
                 .Select(a =>
                 new GetPlatformHubAccountNamesBffResponse.IdAndName(a.Id, a.Name))
                 .ToArray());
    }
}
