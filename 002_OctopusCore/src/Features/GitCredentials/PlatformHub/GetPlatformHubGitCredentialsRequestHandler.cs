/*
 * Returns a page of Platform Hub git credentials after a process templates license check. Stored
 * credentials are filtered by partial name and sorted by name. They are read one page at a time
 * along with the total match count, and the mapped resources become a paginated collection. Paging
 * values come straight from the request with local defaults, and no route is attached.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Features.GitCredentials.Spaces;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

public class GetPlatformHubGitCredentialsRequestHandler : IHandleRequest<GetPlatformHubGitCredentialsRequest, PaginatedCollection<PlatformHubGitCredentialResource>>
{
    const int DefaultPageSize = 30;
    readonly IReadOnlyDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    /// <summary>
    ///     This pattern of injecting the store and using it to query documents matches the approach taken throughout
    ///     the entire solution rather than going through a repository to retrieve platform git credentials using the
    ///     IRepository created through the IOctopusRepository.
    /// </summary>
    public GetPlatformHubGitCredentialsRequestHandler(IReadOnlyDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<PaginatedCollection<PlatformHubGitCredentialResource>> Handle(GetPlatformHubGitCredentialsRequest request, CancellationToken cancellationToken)
    {
        // The check runs before the query, so anything it raises happens before the store is read.
        processTemplatesLicenseChecker.CheckProcessTemplates();

        // A missing Take defaults to 30 and a missing Skip to 0; for example, Skip 60 with no Take
        // reads the 61st to 90th credentials by name.
        var take = request.Take ?? DefaultPageSize;

        var (credentials, matchingItems) = await platformHubGitCredentialDocumentStore
            .Query()
            .FilterByPartialName(request.Name)
            .OrderBy(credential => credential.Name)
            .ToListWithCountAsync(request.Skip ?? 0, take, cancellationToken);

        // Only take and the total match count reach the collection; skip is not passed on.
        return credentials.Select(c => c.ToPlatformHubGitCredentialResource())
            .ToPaginatedCollection(take, matchingItems);
    }
}
