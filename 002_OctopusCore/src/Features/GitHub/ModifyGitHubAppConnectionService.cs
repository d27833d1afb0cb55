/*
 * Changes which repositories an existing GitHub app connection covers. ModifyConnection first
 * checks that the GitHub app can be used and that at least one repository was given. It then loads
 * the connection and asserts update access. Next it sends the external connection id, the
 * repository ids and the current user's token to the app client. Finally it clears the
 * connection's stored token and saves the connection. The class is generic, so the same flow
 * serves every GitHubAppConnection subtype.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub;

public class ModifyGitHubAppConnectionService<TGitHubAppConnection> : IModifyGitHubAppConnectionService<TGitHubAppConnection>
    where TGitHubAppConnection : GitHubAppConnection
{
    readonly IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore;
    readonly IAccessChecker<TGitHubAppConnection> gitHubAppConnectionAccessChecker;
    readonly IGitHubAppUserTokenService gitHubAppUserTokenService;
    readonly IGitHubWebAppClientProvider gitHubWebAppClientProvider;
    readonly Settings.IGitHubAppSettings gitHubAppSettings;

    public ModifyGitHubAppConnectionService(IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore,
                                            IAccessChecker<TGitHubAppConnection> gitHubAppConnectionAccessChecker,
                                            IGitHubAppUserTokenService gitHubAppUserTokenService,
                                            IGitHubWebAppClientProvider gitHubWebAppClientProvider,
                                            Settings.IGitHubAppSettings gitHubAppSettings)
    {
        this.connectionStore = connectionStore;
        this.gitHubAppConnectionAccessChecker = gitHubAppConnectionAccessChecker;
        this.gitHubAppUserTokenService = gitHubAppUserTokenService;
        this.gitHubWebAppClientProvider = gitHubWebAppClientProvider;
        this.gitHubAppSettings = gitHubAppSettings;
    }

    public async Task ModifyConnection(IReadOnlyList<string> repositoryIds, GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
    {
        // When the app cannot be used, the caller gets a not-found error rather than a
        // setting-specific one, and nothing is loaded or sent.
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        // An empty repository list is rejected before any store read or remote call.
        if (!repositoryIds.Any())
        {
            throw new DomainException("At least one repository must be provided");
        }

        var connection = await connectionStore.GetAsync(connectionId, cancellationToken);
        // The access check runs before the client and token are fetched, so a caller without
        // update rights never reaches GitHub.
        gitHubAppConnectionAccessChecker.AssertCanUpdate(connection);

        var appClient = await gitHubWebAppClientProvider.GetGitHubWebAppClient(cancellationToken);
        var usertoken = await gitHubAppUserTokenService.GetUserToken(cancellationToken);
        // The connection is identified remotely by its ExternalConnectionId, not by the stored
        // GitHubAppConnectionId.
        await appClient.ModifyConnection(connection.ExternalConnectionId, repositoryIds.ToArray(), usertoken.Value, cancellationToken);

        // This runs only after the remote call returns. If ModifyConnection throws, the stored
        // token is not cleared and nothing is saved.
        connection.ClearToken();
        await connectionStore.Update(connection, cancellationToken);
    }
}
