/*
 * Deletes one GitHub app connection by id. Cached account details for its installation are removed
 * only when no other stored connection still points at that installation.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public class DeleteGitHubAppConnectionByIdService<TGitHubAppConnection> : IDeleteGitHubAppConnectionByIdService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore;
        IGitHubAccountCacheService cacheService;
        IGitHubAppSettings gitHubAppSettings;

        public DeleteGitHubAppConnectionByIdService(IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore, IGitHubAccountCacheService cacheService,
            IGitHubAppSettings gitHubAppSettings)
        {
            this.connectionStore = connectionStore;
            this.cacheService = cacheService;
            this.gitHubAppSettings = gitHubAppSettings;
        }

        public async Task DeleteConnectionById(GitHubAppConnectionId id, CancellationToken cancellationToken)
        {
            // The feature check comes before any store access, so a disabled feature reports
            // not-found even for ids that exist.
            if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken)) throw new EntityNotFoundException();
            var connection = await connectionStore.GetAsync(id, cancellationToken);
            await connectionStore.Remove(connection, cancellationToken);
            // This check runs after Remove, so the deleted connection is not counted. For example,
            // if two connections share installation "42", deleting one keeps the cache entry;
            // deleting the second clears it.
            if (connectionStore.Query().Any(x => x.InstallationId == connection.InstallationId)) return;
            await cacheService.DeleteConnectionDetails(connection.InstallationId, cancellationToken);
        }
    }

}
