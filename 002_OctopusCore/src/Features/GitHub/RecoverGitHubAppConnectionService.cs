/*
 * Rebuilds a GitHub app connection on the GitHub side and relinks the stored connection to it.
 * RecoverConnection first requires that a registration id is stored. It then loads the connection
 * and asserts update access. Next it asks the app client to create a new external connection for
 * the connection's installation and the given repositories, using the current user's token.
 * Finally it saves the returned external id on the stored connection. Unlike ModifyConnection,
 * this method calls neither CanUseGitHubApp nor any empty-list check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Features.GitHub;

public class RecoverGitHubAppConnectionService<TGitHubAppConnection> : IRecoverGitHubAppConnectionService<TGitHubAppConnection>
    where TGitHubAppConnection : GitHubAppConnection
{
    readonly IGitHubAppConfigurationRepository configurationRepository;
    readonly IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore;
    readonly IAccessChecker<TGitHubAppConnection> gitHubAppConnectionAccessChecker;
    readonly IGitHubAppUserTokenService gitHubAppUserTokenService;
    readonly IGitHubWebAppClientProvider gitHubWebAppClientProvider;

    public RecoverGitHubAppConnectionService(IGitHubAppConfigurationRepository configurationRepository,
                                             IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore,
                                             IAccessChecker<TGitHubAppConnection> gitHubAppConnectionAccessChecker,
                                             IGitHubAppUserTokenService gitHubAppUserTokenService,
                                             IGitHubWebAppClientProvider gitHubWebAppClientProvider)
    {
        this.configurationRepository = configurationRepository;
        this.connectionStore = connectionStore;
        this.gitHubAppConnectionAccessChecker = gitHubAppConnectionAccessChecker;
        this.gitHubAppUserTokenService = gitHubAppUserTokenService;
        this.gitHubWebAppClientProvider = gitHubWebAppClientProvider;
    }

    public async Task RecoverConnection(GitHubAppConnectionId connectionId, IReadOnlyList<string> repositoryIds, CancellationToken cancellationToken)
    {
        // This check comes first, so a missing registration raises a DomainException before the
        // connection is loaded or any remote call is made.
        await VerifyInstanceIsRegistered(cancellationToken);

        var connection = await connectionStore.GetAsync(connectionId, cancellationToken);
        gitHubAppConnectionAccessChecker.AssertCanUpdate(connection);

        var addConnectionResponse = await CreateNewGitHubAppConnection(repositoryIds, connection, cancellationToken);

        // The stored connection keeps its own id and only swaps its external connection id for the
        // one GitHub returned. If the Update below fails, the new remote connection has already
        // been created.
        connection.RelinkExternalConnection(addConnectionResponse.ConnectionId.ToGitHubAppExternalConnectionId());
        await connectionStore.Update(connection, cancellationToken);
    }

    /// <summary>
    /// The new connection is created from the stored InstallationId rather than the old
    /// ExternalConnectionId, so it does not depend on the previous external connection.
    /// </summary>
    async Task<AppClientContracts.AddConnectionResponse> CreateNewGitHubAppConnection(IReadOnlyList<string> repositoryIds, TGitHubAppConnection connection, CancellationToken cancellationToken)
    {
        var appClient = await gitHubWebAppClientProvider.GetGitHubWebAppClient(cancellationToken);
        var usertoken = await gitHubAppUserTokenService.GetUserToken(cancellationToken);

        return await appClient.CreateConnection(connection.InstallationId, repositoryIds.ToArray(), usertoken.Value, cancellationToken);
    }

    /// <summary>
    /// This method only reads the registration id and never registers one, so it throws whenever
    /// GetRegistrationId returns null.
    /// </summary>
    async Task VerifyInstanceIsRegistered(CancellationToken cancellationToken)
    {
        var registrationId = await configurationRepository.GetRegistrationId(cancellationToken);
        if (registrationId is null)
        {
            throw new DomainException("No GitHub registration found. Register Octopus Deploy with the Octopus Deploy GitHub App to proceed");
        }
    }
}
