/*
 * Builds the detailed view of one stored GitHub App connection by combining the stored record,
 * live data from GitHub and two caches. Handle loads the connection, then GetExternalConnection
 * fetches the installation and its repositories and refreshes the account cache along the way. A
 * failure there becomes a Disconnected, Suspended or Missing status, and the response is then
 * filled from the account cache instead. On success the connection's configured repository ids are
 * split into those GitHub still returns and those it does not. The visible ones refresh the
 * repository cache, and the rest are named from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Features.GitHub.AppClientContracts;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub
{
    public class GetGitHubAppConnectionByIdRequestHandler : IHandleRequest<GetGitHubAppConnectionByIdRequest, GetGitHubAppConnectionByIdResponse>
    {
        readonly IGitHubAppService gitHubAppService;
        readonly IReadOnlyDocumentStore<GitHubAppConnection, Octopus.Core.Features.GitHub.MessageContracts.GitHubAppConnectionId> connectionStore;
        readonly IGitHubAccountCacheService cacheService;
        readonly IGitHubRepositoryCacheService repositoryCacheService;

        public GetGitHubAppConnectionByIdRequestHandler(
            IGitHubAppService gitHubAppService,
            IReadOnlyDocumentStore<GitHubAppConnection, Octopus.Core.Features.GitHub.MessageContracts.GitHubAppConnectionId> connectionStore,
            IGitHubAccountCacheService cacheService,
            IGitHubRepositoryCacheService repositoryCacheService)
        {
            this.gitHubAppService = gitHubAppService;
            this.connectionStore = connectionStore;
            this.cacheService = cacheService;
            this.repositoryCacheService = repositoryCacheService;
        }

        public async Task<GetGitHubAppConnectionByIdResponse> Handle(GetGitHubAppConnectionByIdRequest request, CancellationToken cancellationToken)
        {
            var connection = await connectionStore.GetAsync(request.Id, cancellationToken);

            // Errors about the installation itself are turned into a status here. An error while
            // listing repositories, other than NoValidRepositories, is rethrown and leaves Handle
            // without a response.
            var externalConnectionDetails = await GetExternalConnection(connection, cancellationToken);

            // The out values are only used past this branch, on the connected path; every failure
            // path built in GetExternalConnection passes null for both.
            if (!externalConnectionDetails.IsConnected(out var externalConnection, out var repositoriesResponse))
            {
                // When GitHub cannot be used for this installation, the account details written by
                // the last successful fetch are shown instead; the installation is null if nothing
                // was ever cached.
                var installationDetails = await GetInstallationResponseFromCache(connection.InstallationId, cancellationToken);

                return new GetGitHubAppConnectionByIdResponse(
                             request.SpaceId,
                             request.Id,
                             Array.Empty<GitHubRepositoryResponse>(),
                             Array.Empty<GitHubUnknownRepositoryResponse>(),
                             externalConnectionDetails.Status)
                {
                    Installation = installationDetails,
                    StatusUserMessage = externalConnectionDetails.UserMessage
                };
            }

            // Splits the stored ids by whether GitHub listed them, keeping the configured order.
            // For example, configured ids "1", "2" and "3" with GitHub returning repositories 1
            // and 3 give matched "1", "3" and unmatched "2".
            var partitionedRepositoryIds = PartitionRepositoryIds(externalConnection.RepositoryIds, repositoriesResponse.Repositories);
            var matchedRepositoryIds = partitionedRepositoryIds.matchedRepositoryIds;
            var unmatchedRepositoryIds = partitionedRepositoryIds.unmatchedRepositoryIds;

            // Filtering the live list, not the configured ids, keeps GitHub's order and drops
            // repositories the installation can see but the connection does not use.
            var mappedRepositories = repositoriesResponse.Repositories
                                                         .Where(r => matchedRepositoryIds.Contains(r.Id.ToString()))
                                                         .Select(GitHubResponseMapper.ToGitHubRepositoryResponse).ToArray();

            // The cache is refreshed before the lookup below, so names learnt now are still
            // available if a repository later stops being visible to the installation.
            await repositoryCacheService.UpdateRepositoryDetails(
                                            mappedRepositories.Select(x => new GitHubRepository(x.RepositoryId, x.RepositoryName)).ToArray(),
                                            request.SpaceId, cancellationToken);

            // Ids the connection still lists but GitHub no longer returns are reported as unknown,
            // with whatever name the repository cache holds for them.
            var unknownRepositories = await repositoryCacheService.GetRepositoryDetailsFromCache(unmatchedRepositoryIds.ToArray(), cancellationToken);

            var installation = new GitHubAppInstallation(
                externalConnection.Installation.Id,
                externalConnection.Installation.AccountId,
                externalConnection.Installation.AccountLogin,
                externalConnection.Installation.AccountAvatarUrl,
                externalConnection.Installation.AccountType,
                externalConnection.Installation.AllRepositories);

            return new GetGitHubAppConnectionByIdResponse(connection.SpaceId, connection.Id, mappedRepositories,
                       unknownRepositories.Select(x => new GitHubUnknownRepositoryResponse(x.RepositoryId, x.RepositoryName)).ToArray(),
                       GitHubConnectionStatus.Connected)
                   { Installation = installation };
        }

        /// <summary>
        /// Rebuilds the installation from the account cache entry keyed by installation id, or
        /// returns null when there is no entry.
        /// </summary>
        async Task<GitHubAppInstallation?> GetInstallationResponseFromCache(GitHubAppInstallationId installationId, CancellationToken cancellationToken)
        {
            var cacheEntry = await cacheService.GetConnectionDetails(installationId, cancellationToken);
            return cacheEntry != null
                ? new GitHubAppInstallation(
                    cacheEntry.InstallationId.Value,
                    cacheEntry.AccountId,
                    cacheEntry.AccountLogin,
                    cacheEntry.AccountAvatarUrl,
                    cacheEntry.AccountType,
                    cacheEntry.AllRepositories)
                : null;
        }

        /// <summary>
        /// The catch order matters: the two filtered clauses map specific error codes, and the
        /// unfiltered last clause turns every other GitHubAppException into Missing. Only the
        /// connection fetch is guarded, and the repository fetch and cache update run only after it
        /// succeeds.
        /// </summary>
        async Task<ExternalConnectionDetails> GetExternalConnection(GitHubAppConnection connection, CancellationToken cancellationToken)
        {
            GetConnectionResponse? connectionResponse;

            try
            {
                connectionResponse = await GetExternalConnectionDetails(connection, cancellationToken);
            }
            catch (GitHubAppException ex) when (ex.ErrorCode == GitHubAppErrorCodes.InstallationNotFound)
            {
                return new ExternalConnectionDetails(null, null, GitHubConnectionStatus.Disconnected, ex.UserMessage);
            }
            catch (GitHubAppException ex) when (ex.ErrorCode == GitHubAppErrorCodes.InstallationSuspended)
            {
                return new ExternalConnectionDetails(null, null, GitHubConnectionStatus.Suspended, ex.UserMessage);
            }
            catch (GitHubAppException ex)
            {
                return new ExternalConnectionDetails(null, null, GitHubConnectionStatus.Missing, ex.UserMessage);
            }

            var repositoriesResponse = await GetConnectionRepositories(connection, cancellationToken);
            // Writing the account details on each successful fetch is what lets the connection
            // list and the failure path above show installation data without calling GitHub.
            await cacheService.UpdateConnectionDetails(connectionResponse.Installation.Id.ToGitHubAppInstallationId(),
                                                       connectionResponse.Installation.AccountId,
                                                       connectionResponse.Installation.AccountLogin,
                                                       connectionResponse.Installation.AccountAvatarUrl,
                                                       connectionResponse.Installation.AccountType,
                                                       connectionResponse.Installation.AllRepositories,
                                                       cancellationToken);

            return new ExternalConnectionDetails(connectionResponse, repositoriesResponse, GitHubConnectionStatus.Connected, null);
        }

        /// <summary>
        /// Uses the app-level web client with the stored external connection id, not a client
        /// scoped to the installation.
        /// </summary>
        async Task<GetConnectionResponse> GetExternalConnectionDetails(GitHubAppConnection connection, CancellationToken cancellationToken)
        {
            var gitHubAppWebClient = await gitHubAppService.GetGitHubWebAppClient(cancellationToken);
            return await gitHubAppWebClient.GetConnection(connection.ExternalConnectionId, cancellationToken);
        }

        async Task<RepositoriesResponse> GetConnectionRepositories(GitHubAppConnection connection, CancellationToken cancellationToken)
        {
            IGitHubClient connectionClient;

            try
            {
                connectionClient = await gitHubAppService.GetConnectionClient(connection.Id, cancellationToken);
            }
            catch (GitHubAppException ex)
            {
                // This can happen if the installation has no repositories, because the scope does not allow it.
                // In this case, treat it as the user has a connection, but there are no repositories.
                if (ex.ErrorCode == GitHubAppErrorCodes.NoValidRepositories) return new RepositoriesResponse(0, new List<Repository>());
                // Other error codes reach the caller, because this call sits outside the try block
                // in GetExternalConnection.
                throw;
            }

            return await connectionClient.GitHubApps.Installation.GetAllRepositoriesForCurrent();
        }

        (IEnumerable<string> matchedRepositoryIds, IEnumerable<string> unmatchedRepositoryIds) PartitionRepositoryIds(
            IReadOnlyList<string> configuredRepositoryIds, IReadOnlyList<Repository> repositories)
        {
            // Octokit repository ids are numeric, so they are turned into strings to compare with
            // the stored ids.
            var repositoryIds = repositories.Select(r => r.Id.ToString()).ToArray();
            var result = configuredRepositoryIds
                         .ToLookup(id => repositoryIds.Contains(id));
            // Indexing a lookup with a key it never saw yields an empty sequence, so an
            // all-matched or all-unmatched split still returns two sequences.
            return (result[true], result[false]);
        }
    }
}
