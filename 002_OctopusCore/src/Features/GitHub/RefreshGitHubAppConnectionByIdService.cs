/*
 * Refreshes the stored token of one GitHub app connection, looked up by id. RefreshConnection
 * checks that the GitHub app can be used and loads the connection from the store. It then hands
 * the connection to the connection token service.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub;

public class RefreshGitHubAppConnectionByIdService<TGitHubAppConnection> : IRefreshGitHubAppConnectionByIdService<TGitHubAppConnection>
    where TGitHubAppConnection : GitHubAppConnection
{
    readonly IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore;
    readonly IGitHubAppConnectionTokenService<TGitHubAppConnection> gitHubAppConnectionTokenService;
    readonly Settings.IGitHubAppSettings gitHubAppSettings;

    public RefreshGitHubAppConnectionByIdService(IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore,
                                                 IGitHubAppConnectionTokenService<TGitHubAppConnection> gitHubAppConnectionTokenService,
                                                 Settings.IGitHubAppSettings gitHubAppSettings)
    {
        this.connectionStore = connectionStore;
        this.gitHubAppConnectionTokenService = gitHubAppConnectionTokenService;
        this.gitHubAppSettings = gitHubAppSettings;
    }

    public async Task RefreshConnection(GitHubAppConnectionId id, CancellationToken cancellationToken)
    {
        // When the app cannot be used, this throws not-found before the store is read.
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        var gitHubAppConnection = await connectionStore.GetAsync(id, cancellationToken);

        // This method never calls connectionStore.Update, so any saving of the refreshed token is
        // left to RefreshConnectionToken.
        await gitHubAppConnectionTokenService.RefreshConnectionToken(gitHubAppConnection, cancellationToken);
    }
}
