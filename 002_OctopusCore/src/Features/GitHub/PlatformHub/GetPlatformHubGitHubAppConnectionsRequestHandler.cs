/*
 * Returns one page of PlatformHub GitHub App connections. After three gating checks it reads the
 * page and the total from the document store, ordered by Id. It then looks up cached GitHub
 * account details for all installations on that page in one call, and maps each connection to a
 * resource using those cache entries. The paging metadata echoes the requested Take and derives
 * the page count from Take and the total.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.GitHub.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.PlatformHub;

public class GetPlatformHubGitHubAppConnectionsRequestHandler(
    ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
    IReadOnlyDocumentStore<PlatformHubGitHubAppConnection, GitHubAppConnectionId> connectionDocumentStore,
    IGitHubAccountCacheService accountCacheService,
    PlatformHubGitHubConnectionsFeatureToggle platformHubGitHubConnectionsFeatureToggle,
    IGitHubAppSettings gitHubAppSettings)
    : IHandleRequest<GetPlatformHubGitHubAppConnectionsRequest, GetPlatformHubGitHubAppConnectionsResponse>
{
    /// <summary>
    /// Explicit readonly copy of the primary-constructor parameter; the other dependencies are used
    /// as captured parameters.
    /// </summary>
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker =
        processTemplatesLicenseChecker;

    public async Task<GetPlatformHubGitHubAppConnectionsResponse> Handle(
        GetPlatformHubGitHubAppConnectionsRequest request, CancellationToken cancellationToken)
    {
        // The toggle is awaited first and || short-circuits, so the license and GitHub App
        // settings are checked only when the toggle is on. Any failing check gives the same
        // not-found error.
        if (!await platformHubGitHubConnectionsFeatureToggle.IsEnabled(cancellationToken) ||
            !processTemplatesLicenseChecker.CanUseProcessTemplates() ||
            !await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        var (connections, total) = await GetConnections(request.Skip, request.Take, cancellationToken);

        var installationIds = connections.Select(static y => y.InstallationId).ToList();
        // One batched cache lookup covers the page's installation ids, rather than one lookup per
        // connection.
        var cacheEntries = await accountCacheService.GetConnectionDetails(installationIds, cancellationToken);

        var pages = request.Take.GetPageCount(total);
        var connectionResources = connections.Select(c => c.ToGitHubAppConnectionResource(cacheEntries)).ToList();

        // ItemsPerPage is the requested Take, not how many connections came back on this page.
        return new GetPlatformHubGitHubAppConnectionsResponse(connectionResources, request.Take,
            total, pages);
    }

    async Task<(List<PlatformHubGitHubAppConnection> Connections, int Total)> GetConnections(
        int skip, int take, CancellationToken cancellationToken)
    {
        // Ordering by Id gives a stable sequence, so consecutive skip/take pages neither repeat
        // nor drop connections. The store returns the page and the total count in one call.
        var (items, total) = await connectionDocumentStore.Query()
            .OrderBy(c => c.Id).ToListWithCountAsync(skip,
                take,
                cancellationToken);
        return (items, total);
    }
}
