/*
 * Links a GitHub app installation to a space. It validates the request and rejects an installation
 * that already has a stored connection, then creates the connection remotely through the web app
 * client using the current user's token. It stores a local record pointing at the remote
 * connection id and finally refreshes the cached account details for the installation. The checks
 * run before any remote call, the local record is added only after the remote call returns, and
 * the cache refresh comes last.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.AppClientContracts;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Authentication;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub
{
    public class CreateGitHubAppConnectionCommandHandler : IHandleCommand<CreateGitHubAppConnectionCommand, CreateGitHubAppConnectionResponse>
    {
        private readonly IGitHubAppService gitHubAppService;
        private readonly IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore;
        private readonly IGitHubAccountCacheService cacheService;

        public CreateGitHubAppConnectionCommandHandler(
            IGitHubAppService gitHubAppService,
            IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore,
            IGitHubAccountCacheService cacheService)
        {
            this.gitHubAppService = gitHubAppService;
            this.connectionStore = connectionStore;
            this.cacheService = cacheService;
        }

        public async Task<CreateGitHubAppConnectionResponse> Handle(CreateGitHubAppConnectionCommand command, CancellationToken cancellationToken)
        {
            // An empty repository list is rejected before the installation id is even parsed.
            if (!command.RepositoryIds.Any())
                throw new DomainException("At least one repository must be provided");
            
            // Parsing to a number and formatting it back normalizes the id, for example " 007 "
            // parses to 7 and becomes "7", so the duplicate check matches stored ids regardless of
            // whitespace or leading zeros.
            if (!long.TryParse(command.InstallationId, out var longInstallationId))
                throw new DomainException("Installation id is not a valid format");
            var normalizedInstallationId = longInstallationId.ToString().ToGitHubAppInstallationId();
            // The filter uses only the installation id, so a connection for the same installation
            // in any space counts as a duplicate.
            var existing = await connectionStore.Query().Where(c => c.InstallationId == normalizedInstallationId).AnyAsync(cancellationToken);

            if (existing)
                throw new DomainException($"A connection already exists for GitHub app installation with id '{normalizedInstallationId}'");

            var userToken = await gitHubAppService.GetUserToken(cancellationToken);
            var webClient = await gitHubAppService.GetGitHubWebAppClient(cancellationToken);
            // If the remote call throws, no id is allocated and nothing is stored locally.
            var remote = await webClient.CreateConnection(normalizedInstallationId, command.RepositoryIds.ToArray(), userToken.Value, cancellationToken);
            var connectionId = await connectionStore.AllocateId(cancellationToken);
            var connectionEntity = new GitHubAppConnection(connectionId, command.SpaceId, remote.ConnectionId.ToGitHubAppExternalConnectionId(), normalizedInstallationId);

            await connectionStore.Add(connectionEntity, cancellationToken);

            // Runs after the record is saved, so a failure here leaves the connection stored but
            // the cache stale.
            await UpdateAccountCache(longInstallationId, cancellationToken);

            return new CreateGitHubAppConnectionResponse(connectionId);
        }

        private async Task UpdateAccountCache(long longInstallationId, CancellationToken cancellationToken)
        {
            var gitHubClient = await gitHubAppService.GetUserClient(cancellationToken);
            // Lists every installation visible to the current user and picks the one with the
            // matching numeric id; if none matches, the cache is left untouched.
            var installation = (await gitHubClient.GitHubApps.GetAllInstallationsForCurrentUser())
                .Installations
                .Where(x => x.Id == longInstallationId)
                .FirstOrDefault();
            
            if (installation == null)
                return;
            
            // A missing account type is cached as an empty string, and the flag is true only when
            // the installation grants access to all repositories.
            await cacheService.UpdateConnectionDetails(
                longInstallationId.ToString().ToGitHubAppInstallationId(),
                installation.Account.Id.ToString(),
                installation.Account.Login,
                installation.Account.AvatarUrl,
                installation.Account.Type?.ToAccountTypeString() ?? string.Empty,
                installation.RepositorySelection == InstallationRepositorySelection.All,
                cancellationToken);
        }
    }
}
