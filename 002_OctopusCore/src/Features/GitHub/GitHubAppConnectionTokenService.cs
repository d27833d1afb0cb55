/*
 * Supplies per-connection GitHub access tokens and refreshes them through the GitHub App service
 * when the stored token is missing or expired. Each read and write of the connection document
 * takes the persistence concurrency lock, which is not held while the remote token request runs.
 * GetConnectionToken reads through the injected store as is, while GetConnectionTokenUnrestricted
 * reads through its system-runner form. A refreshed token is always saved through the
 * system-runner form. GetConnectionClient builds an Octokit client from whichever token results.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Data.Model;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppConnectionTokenService<TGitHubAppConnection> : IGitHubAppConnectionTokenService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
{
    IGitHubWebAppClientProvider gitHubWebAppClientProvider;
    IGitHubClientFactory gitHubClientFactory;
    IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore;
    IPersistenceConcurrencyLock persistenceLock;
    IClock clock;

    public GitHubAppConnectionTokenService(IGitHubWebAppClientProvider gitHubWebAppClientProvider, IGitHubClientFactory gitHubClientFactory, IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore, IPersistenceConcurrencyLock persistenceLock, IClock clock)
    {
        this.gitHubWebAppClientProvider = gitHubWebAppClientProvider;
        this.gitHubClientFactory = gitHubClientFactory;
        this.connectionStore = connectionStore;
        this.persistenceLock = persistenceLock;
        this.clock = clock;
    }

    public async Task<IGitHubClient> GetConnectionClient(GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
    {
        var token = await GetConnectionToken(connectionId, cancellationToken);
        var client = await gitHubClientFactory.CreateGitHubClient(token, cancellationToken);
        return client;
    }

    public async Task<SensitiveString> GetConnectionToken(GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
    {
        return await GetConnectionTokenInternal(connectionStore, connectionId, cancellationToken);
    }

    public async Task<SensitiveString> GetConnectionTokenUnrestricted(GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
    {
        var unrestrictedConnectionStore = connectionStore.AsSystemRunner();
        return await GetConnectionTokenInternal(unrestrictedConnectionStore, connectionId, cancellationToken);
    }

    async Task<SensitiveString> GetConnectionTokenInternal(IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> store, GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
    {
        TGitHubAppConnection connection;
        using (await persistenceLock.AcquireAsync(cancellationToken))
        {
            connection = await store.GetAsync(connectionId, cancellationToken);
        }

        // A stored token is reused only when both the token and its expiry are set and the current
        // UTC time is at or before that expiry. Otherwise a new token is requested.
        if (connection.Token is not null && connection.TokenExpiry is not null && clock.GetUtcTime() <= connection.TokenExpiry)
        {
            return connection.Token;
        }

        return await RefreshConnectionToken(connection, cancellationToken);
    }

    /// <summary>
    /// Requests a new token for the connection's external id and stores the token and its expiry on
    /// the passed connection object, which is then persisted. The response gives the expiry in Unix
    /// seconds, which becomes a UTC DateTimeOffset.
    /// </summary>
    public async Task<SensitiveString> RefreshConnectionToken(TGitHubAppConnection connection, CancellationToken cancellationToken)
    {
        var gitHubWebClient = await gitHubWebAppClientProvider.GetGitHubWebAppClient(cancellationToken);
        var createTokenResponse = await gitHubWebClient.CreateTokenForConnection(connection.ExternalConnectionId, cancellationToken);

        var newToken = createTokenResponse.Token.ToSensitiveString();
        var expiry = DateTimeOffset.FromUnixTimeSeconds(createTokenResponse.TokenExpiry);

        connection.RefreshToken(newToken, expiry);

        using (await persistenceLock.AcquireAsync(cancellationToken))
        {
            // Saving uses the system-runner store even when the connection was read through the
            // restricted one.
            await connectionStore.AsSystemRunner().Update(connection, cancellationToken);
        }

        return newToken;
    }
}
