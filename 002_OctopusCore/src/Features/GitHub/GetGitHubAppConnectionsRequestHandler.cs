/*
 * Returns one page of stored GitHub App connections, with account details taken only from the
 * account cache and never from GitHub. Connections are ordered by id so Skip and Take give stable
 * pages. The cache is read once for all installation ids on the page, and each connection without
 * a cache entry is returned with a null installation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub
{
    public class GetGitHubAppConnectionsRequestHandler : IHandleRequest<GetGitHubAppConnectionsRequest, GetGitHubAppConnectionsResponse>
    {
        readonly IReadOnlyDocumentStore<GitHubAppConnection, Octopus.Core.Features.GitHub.MessageContracts.GitHubAppConnectionId> connectionStore;
        readonly IGitHubAccountCacheService accountCacheService;

        public GetGitHubAppConnectionsRequestHandler(
            IReadOnlyDocumentStore<GitHubAppConnection, Octopus.Core.Features.GitHub.MessageContracts.GitHubAppConnectionId> connectionStore,
            IGitHubAccountCacheService accountCacheService)
        {
            this.connectionStore = connectionStore;
            this.accountCacheService = accountCacheService;
        }
        public async Task<GetGitHubAppConnectionsResponse> Handle(GetGitHubAppConnectionsRequest request, CancellationToken cancellationToken)
        {
            // total counts all stored connections regardless of Skip and Take, which is why the
            // page count can be derived from it.
            var (connections, total) = await connectionStore.Query().OrderBy(c => c.Id).ToListWithCountAsync(request.Skip, request.Take, cancellationToken);

            var installationIds = connections.Select(y => y.InstallationId).ToList();

            var cacheEntries = await accountCacheService.GetConnectionDetails(installationIds, cancellationToken);

            var pageCount = GetPageCount(request.Take, total);
            var responseConnections = connections
                                      .Select(c => ToGitHubAppConnectionResource(c, cacheEntries))
                                      .ToList();

            // The count reported is the overall total, not the number of items on this page.
            return new GetGitHubAppConnectionsResponse(responseConnections, request.Take, total, pageCount);
        }

        /// <summary>
        /// A Take of 0 returns 1 and so avoids dividing by zero. For example, Take 10 and total 25
        /// give Ceiling(2.5) = 3 pages, and total 0 still gives 1 page.
        /// </summary>
        static int GetPageCount(int take, int totalResults) => take == 0 ? 1 : (int)Math.Max(1, Math.Ceiling((double)totalResults / take));

        static GitHubAppConnectionResource ToGitHubAppConnectionResource(GitHubAppConnection connection, IReadOnlyDictionary<GitHubAppInstallationId, GitHubAccountCacheEntry> cacheEntries)
        {
            // The cache dictionary is keyed by installation id, so several connections sharing an
            // installation all pick up the same entry.
            if (!cacheEntries.TryGetValue(connection.InstallationId, out var cacheEntry))
            {
                return new GitHubAppConnectionResource(connection.Id, null);
            }

            return new GitHubAppConnectionResource(
                connection.Id,
                new GitHubAppInstallationResource(
                    connection.InstallationId,
                    cacheEntry.AccountId,
                    cacheEntry.AccountLogin,
                    cacheEntry.AccountAvatarUrl,
                    cacheEntry.AccountType,
                    cacheEntry.AllRepositories)
            );
        }
    }
}
