/*
 * Serves one page of space GitHub App connections. After the GitHub App availability gate, it
 * reads the page and the overall total from the connection store. It then looks up cached account
 * details for that page's installations in one batch. Finally, it maps each connection to a
 * resource using those details.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.Spaces;

public class GetGitHubAppConnectionsRequestHandler(
    IReadOnlyDocumentStore<SpaceGitHubAppConnection, GitHubAppConnectionId> connectionStore,
    IGitHubAccountCacheService accountCacheService,
    IGitHubAppSettings gitHubAppSettings)
    : IHandleRequest<GetGitHubAppConnectionsRequest, GetGitHubAppConnectionsResponse>
{
    public async Task<GetGitHubAppConnectionsResponse> Handle(GetGitHubAppConnectionsRequest request, CancellationToken cancellationToken)
    {
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
            throw new EntityNotFoundException();

        // Ordering by Id keeps pages stable between requests, so Skip and Take neither repeat nor
        // drop connections.
        var (connections, total) = await connectionStore.Query()
            .OrderBy(c => c.Id)
            .ToListWithCountAsync(request.Skip, request.Take, cancellationToken);

        var installationIds = connections.Select(y => y.InstallationId).ToList();
        
        // One cache call covers every installation on the page instead of one lookup per
        // connection.
        var cacheEntries = await accountCacheService.GetConnectionDetails(installationIds, cancellationToken);
        
        // The page count comes from the page size and the overall total, not from this page's
        // length.
        var pageCount = request.Take.GetPageCount(total);
        
        // The count value is the total across all pages, not just the number on this page.
        var installations = connections.Select(c => c.ToGitHubAppConnectionResource(cacheEntries)).ToList();
        
        return new GetGitHubAppConnectionsResponse(installations, request.Take, total, pageCount);
    }

 
}
