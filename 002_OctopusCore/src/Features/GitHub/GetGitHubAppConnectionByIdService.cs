/*
 * Builds the view of one stored GitHub App connection from live GitHub data, with cached data as
 * the fallback. GetConnectionById loads the connection, asks the web app client for its
 * installation, and lists the repositories that the installation's client can reach. On success,
 * it writes the account and repository caches. It then splits the connection's configured
 * repository ids into those GitHub returned and those it did not, and looks the latter up in the
 * repository cache. When the installation lookup throws GitHubAppException, the result carries
 * Disconnected, Suspended or Missing status, installation details from the account cache, and
 * empty repository lists.
 */
using System.Diagnostics.CodeAnalysis;
using Octokit;
using Octopus.Core.Features.GitHub.AppClientContracts;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.GitHub;

/// <summary>
/// Carries the outcome of the external lookup; in this class Connection and Repositories are both
/// set only together with the Connected status.
/// </summary>
internal class ExternalConnectionDetails(GetConnectionResponse? connection, RepositoriesResponse? repositories, string status, string? userMessage = null)
{
    public GetConnectionResponse? Connection { get; } = connection;
    public RepositoriesResponse? Repositories { get; } = repositories;
    public string Status { get; } = status;
    public string? UserMessage { get; } = userMessage;

    /// <summary>
    /// Both out values are always assigned. NotNullWhen(true) holds because GetExternalConnection
    /// passes non-null responses only when it uses Connected.
    /// </summary>
    public bool IsConnected(
        [NotNullWhen(true)] out GetConnectionResponse? connection,
        [NotNullWhen(true)] out RepositoriesResponse? repositories)
    {
        connection = this.Connection;
        repositories = this.Repositories;
        return this.Status == GitHubConnectionStatus.Connected;
    }
}

public class GetGitHubAppConnectionByIdService<TGitHubAppConnection> : IGetGitHubAppConnectionByIdService<TGitHubAppConnection>
    where TGitHubAppConnection : GitHubAppConnection
{
    readonly IReadOnlyDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore;
    readonly IGitHubAppConnectionTokenService<TGitHubAppConnection> gitHubAppConnectionTokenService;
    readonly IGitHubWebAppClientProvider gitHubWebAppClientProvider;
    readonly IGitHubAccountCacheService cacheService;
    readonly IGitHubRepositoryCacheService repositoryCacheService;
    readonly IGitHubAppSettings gitHubAppSettings;

    public GetGitHubAppConnectionByIdService(
        IReadOnlyDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore,
        IGitHubAppConnectionTokenService<TGitHubAppConnection> gitHubAppConnectionTokenService,
        IGitHubWebAppClientProvider gitHubWebAppClientProvider,
        IGitHubAccountCacheService cacheService,
        IGitHubRepositoryCacheService repositoryCacheService,
        IGitHubAppSettings gitHubAppSettings)
    {
        this.connectionStore = connectionStore;
        this.gitHubAppConnectionTokenService = gitHubAppConnectionTokenService;
        this.gitHubWebAppClientProvider = gitHubWebAppClientProvider;
        this.cacheService = cacheService;
        this.repositoryCacheService = repositoryCacheService;
        this.gitHubAppSettings = gitHubAppSettings;
    }

    public async Task<GetGitHubAppConnectionByIdResult> GetConnectionById(GitHubAppConnectionId id, CancellationToken cancellationToken)
    {
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
            throw new EntityNotFoundException();
        
        var connection = await connectionStore.GetAsync(id, cancellationToken);

        var externalConnectionDetails = await GetExternalConnection(connection, cancellationToken);

        // Any status other than Connected takes this branch, including Missing for unexpected
        // GitHub App errors.
        if (!externalConnectionDetails.IsConnected(out var externalConnection, out var repositoriesResponse))
        {
            // Can be null when the installation was never cached, so the result then has no
            // installation details.
            var cachedInstallationResponse = await GetInstallationResponseFromCache(connection.InstallationId, cancellationToken);
            return new GetGitHubAppConnectionByIdResult(
                connection.Id,
                cachedInstallationResponse,
                Array.Empty<GitHubRepositoryResponse>(),
                Array.Empty<GitHubUnknownRepositoryResponse>(),
                externalConnectionDetails.Status,
                externalConnectionDetails.UserMessage);
        }

        // Ids are compared as strings, because RepositoryIds holds strings while each Repository
        // has a numeric Id.
        var (matchedRepositoryIds, unmatchedRepositoryIds) = PartitionRepositoryIds(
            externalConnection.RepositoryIds,
            repositoriesResponse.Repositories);

        // Only repositories that are both returned by GitHub and configured on the connection are
        // mapped; repositories the installation can see but the connection does not use are
        // dropped.
        var mappedRepositories = repositoriesResponse.Repositories
            .Where(r => matchedRepositoryIds.Contains(r.Id.ToString()))
            .Select(GitHubResponseMapper.ToGitHubRepositoryResponse).ToArray();
        
        // populate cache with retrieved repositories
        await repositoryCacheService.UpdateRepositoryDetails(
            mappedRepositories
                .Select(x => new GitHubRepository(x.RepositoryId, x.RepositoryName, x.GitUrl))
                .ToArray(),
            cancellationToken);
        
        // get unretrieved repositories from cache
        var unknownRepositories = await repositoryCacheService.GetRepositoryDetailsFromCache(unmatchedRepositoryIds.ToArray(), cancellationToken);

        var installationResponse = new GitHubAppInstallation(
            externalConnection.Installation.Id,
            externalConnection.Installation.AccountId,
            externalConnection.Installation.AccountLogin,
            externalConnection.Installation.AccountAvatarUrl,
            externalConnection.Installation.AccountType,
            externalConnection.Installation.AllRepositories);

        // UserMessage is null on this path, because GetExternalConnection passes no message for
        // Connected.
        return new GetGitHubAppConnectionByIdResult(
            connection.Id,
            installationResponse,
            mappedRepositories,
            unknownRepositories
                .Select(x => new GitHubUnknownRepositoryResponse(x.RepositoryId, x.RepositoryName))
                .ToArray(),
            GitHubConnectionStatus.Connected, externalConnectionDetails.UserMessage);
    }

    /// <summary>
    /// Returns null when the account cache has no entry for the installation.
    /// </summary>
    async Task<GitHubAppInstallation?> GetInstallationResponseFromCache(GitHubAppInstallationId installationId, CancellationToken cancellationToken)
    {
        var cachedConnectionDetails = await cacheService.GetConnectionDetails(installationId, cancellationToken);

        return cachedConnectionDetails == null
            ? null
            : new GitHubAppInstallation(
                cachedConnectionDetails.InstallationId.Value,
                cachedConnectionDetails.AccountId,
                cachedConnectionDetails.AccountLogin,
                cachedConnectionDetails.AccountAvatarUrl,
                cachedConnectionDetails.AccountType,
                cachedConnectionDetails.AllRepositories);
    }

    /// <summary>
    /// The specific catch filters are checked in order, and any other GitHubAppException falls
    /// through to Missing. Exceptions from GetConnectionRepositories or the cache update are not
    /// caught here and propagate out of GetConnectionById.
    /// </summary>
    async Task<ExternalConnectionDetails> GetExternalConnection(TGitHubAppConnection connection, CancellationToken cancellationToken)
    {
        GetConnectionResponse connectionResponse;
        try
        {
            connectionResponse = await GetExternalConnectionDetails(connection, cancellationToken);
        }
        catch (GitHubAppException e) when (e.ErrorCode == GitHubAppErrorCodes.InstallationNotFound)
        {
            return new ExternalConnectionDetails(null, null, GitHubConnectionStatus.Disconnected, e.UserMessage);
        }
        catch (GitHubAppException e) when (e.ErrorCode == GitHubAppErrorCodes.InstallationSuspended)
        {
            return new ExternalConnectionDetails(null, null, GitHubConnectionStatus.Suspended, e.UserMessage);
        }
        catch (GitHubAppException e)
        {
            return new ExternalConnectionDetails(null, null, GitHubConnectionStatus.Missing, e.UserMessage);
        }

        // Runs only after the installation lookup succeeded; the account cache is updated only
        // when both calls return.
        var repositoriesResponse = await GetConnectionRepositories(connection, cancellationToken);

        // update cache
        await cacheService.UpdateConnectionDetails(
            connectionResponse.Installation.Id.ToGitHubAppInstallationId(),
            connectionResponse.Installation.AccountId,
            connectionResponse.Installation.AccountLogin,
            connectionResponse.Installation.AccountAvatarUrl,
            connectionResponse.Installation.AccountType,
            connectionResponse.Installation.AllRepositories,
            cancellationToken);

        return new ExternalConnectionDetails(
            connectionResponse,
            repositoriesResponse,
            GitHubConnectionStatus.Connected);
    }

    async Task<GetConnectionResponse> GetExternalConnectionDetails(TGitHubAppConnection connection, CancellationToken cancellationToken)
    {
        var client = await gitHubWebAppClientProvider.GetGitHubWebAppClient(cancellationToken);
        var getConnectionResponse = await client.GetConnection(connection.ExternalConnectionId, cancellationToken);
        return getConnectionResponse;
    }

    async Task<RepositoriesResponse> GetConnectionRepositories(TGitHubAppConnection connection, CancellationToken cancellationToken)
    {
        IGitHubClient gitHubClient;
        try
        {
            gitHubClient = await gitHubAppConnectionTokenService.GetConnectionClient(connection.Id, cancellationToken);
        }
        catch (GitHubAppException e)
        {
            // With NoValidRepositories, an empty list with count 0 is returned, so every
            // configured id ends up unmatched and is served from the repository cache.
            if (e.ErrorCode == GitHubAppErrorCodes.NoValidRepositories)
            {
                // can't retrieve token because of repository access, return empty response
                return new RepositoriesResponse(0, new List<Repository>());
            }

            // Any other error code is rethrown unchanged.
            throw;
        }

        // Octokit call that lists the repositories available to the installation the client was
        // authenticated for.
        var response = await gitHubClient.GitHubApps.Installation.GetAllRepositoriesForCurrent();
        return response;
    }

    /// <summary>
    /// Ids are split by membership in the returned repositories. For example, configured
    /// ["1","2","3"] and returned ids 1 and 3 give Matched ["1","3"] and Unmatched ["2"].
    /// </summary>
    static (IEnumerable<string> Matched, IEnumerable<string> Unmatched) PartitionRepositoryIds(
        IReadOnlyList<string> configuredRepositoryIds,
        IReadOnlyList<Repository> repositories)
    {
        var repositoryIds = repositories
            .Select(r => r.Id.ToString())
            .ToArray();

        // A lookup returns an empty sequence for a missing key, so both partitioned[true] and
        // partitioned[false] are safe when every id falls on one side. Duplicate configured ids
        // are kept.
        var partitioned = configuredRepositoryIds.ToLookup(id => repositoryIds.Contains(id));

        return (partitioned[true], partitioned[false]);
    }
}
