/*
 * Lists platform hub Git credentials one page at a time. It reads skip and take from the request,
 * filters by partial name, sorts by name, and fetches one page along with the total match count in
 * a single call. The page and count are then wrapped into a paginated collection of resources.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitCredentials.Mapping;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

class GetPlatformHubGitCredentialsBffRequestHandler : IHandleRequest<GetPlatformHubGitCredentialsBffRequest, GetPlatformHubGitCredentialsBffResponse>
{
    readonly IReadOnlyDocumentStore<Model.GitCredentials.PlatformHub.PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;

    public GetPlatformHubGitCredentialsBffRequestHandler(IReadOnlyDocumentStore<Model.GitCredentials.PlatformHub.PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
    }

    public async Task<GetPlatformHubGitCredentialsBffResponse> Handle(GetPlatformHubGitCredentialsBffRequest request, CancellationToken cancellationToken)
    {
        // Skip and take come from the request's pagination fields.
        var (skip, take) = request.GetPaginationValues();

        // Ordering by name gives stable pages, so the same skip and take return the same slice for
        // an unchanged data set.
        var (credentials, count) = await platformHubGitCredentialDocumentStore.Query()
                                                                              .FilterByPartialName(request.Name)
                                                                              .OrderBy(credential => credential.Name)
                                                                              .ToListWithCountAsync(skip, take, cancellationToken);

        // The count is the total number of matches, not the page size. It is used together with
        // take to build the paginated collection.
        return new GetPlatformHubGitCredentialsBffResponse(credentials.Select(c => c.ToGitCredentialResource()).ToPaginatedCollection(take, count));
    }
}
