/*
 * Deletes a stored GitHub app connection by id, then clears the cached account details for its
 * installation once no remaining stored connection uses that installation. The removal must happen
 * before the check, otherwise the record being deleted would still be counted and the cache would
 * never be cleared.
 */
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
    public class DeleteGitHubAppConnectionByIdCommandHandler : IHandleCommand<DeleteGitHubAppConnectionByIdCommand, DeleteGitHubAppConnectionByIdResponse>
    {
        private readonly IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore;
        private readonly IGitHubAccountCacheService cacheService;

        public DeleteGitHubAppConnectionByIdCommandHandler(
            IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore,
            IGitHubAccountCacheService cacheService)
        {
            this.connectionStore = connectionStore;
            this.cacheService = cacheService;
        }

        public async Task<DeleteGitHubAppConnectionByIdResponse> Handle(DeleteGitHubAppConnectionByIdCommand command, CancellationToken cancellationToken)
        {
            var connection = await connectionStore.GetAsync(command.Id, cancellationToken);
            await connectionStore.Remove(connection, cancellationToken, true);
            
            var query = connectionStore.Query();
            // The check spans all spaces, so if another space still links the same installation,
            // its cached account details are kept.
            var otherConnectionsForInstallation = query.Any(
                x => x.InstallationId == connection.InstallationId);

            if (!otherConnectionsForInstallation)
                await cacheService.DeleteConnectionDetails(connection.InstallationId, cancellationToken);
            
            return new DeleteGitHubAppConnectionByIdResponse();
        }
    }
}
