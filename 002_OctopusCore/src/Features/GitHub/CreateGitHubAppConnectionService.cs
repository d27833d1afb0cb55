/*
 * Creates a GitHub app connection for an installation and records it locally. CreateConnection
 * rejects bad input, a disabled feature and installations that already have a connection, then
 * asks the web app client to create the remote connection using the signed-in user's token. Only
 * after that call succeeds does it allocate a local id, build the entity through the caller's
 * factory and store it. Last, it refreshes the cached account details for the installation. The
 * generic parameter lets each caller store its own connection subtype in the matching document
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.GitHub
{
    public class CreateGitHubAppConnectionService<TGitHubAppConnection> : ICreateGitHubAppConnectionService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        private readonly IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore;
        private readonly IGitHubAppUserTokenService gitHubAppUserTokenService;
        private readonly IGitHubWebAppClientProvider gitHubWebAppClientProvider;
        private readonly IGitHubAccountCacheService cacheService;
        private readonly IGitHubAppSettings gitHubAppSettings;

        public CreateGitHubAppConnectionService(IDocumentStore<TGitHubAppConnection, GitHubAppConnectionId> connectionStore, IGitHubAppUserTokenService gitHubAppUserTokenService, IGitHubWebAppClientProvider gitHubWebAppClientProvider, IGitHubAccountCacheService cacheService, IGitHubAppSettings gitHubAppSettings)
        {
            this.connectionStore = connectionStore;
            this.gitHubAppUserTokenService = gitHubAppUserTokenService;
            this.gitHubWebAppClientProvider = gitHubWebAppClientProvider;
            this.cacheService = cacheService;
            this.gitHubAppSettings = gitHubAppSettings;
        }

        public async Task<GitHubAppConnectionId> CreateConnection(IReadOnlyList<string> repositoryIds, string installationId, Func<GitHubAppConnectionId, GitHubAppExternalConnectionId, GitHubAppInstallationId, TGitHubAppConnection> connectionFactory, CancellationToken cancellationToken)
        {
            // A disabled GitHub app feature surfaces as not-found rather than a validation error.
            if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken)) throw new EntityNotFoundException();
            if (!repositoryIds.Any()) throw new DomainException("At least one repository must be provided");
            // long.TryParse accepts surrounding whitespace and a sign, and the number is then
            // turned back into a string. So "0042" and " 42" both become installation id "42", and
            // the duplicate check below compares this canonical form.
            if (!long.TryParse(installationId, out var numericInstallationId)) throw new DomainException("Installation id is not a valid format");
            var normalizedInstallationId = numericInstallationId.ToString().ToGitHubAppInstallationId();
            // Return an error if a connection already exists for that account
            if (await connectionStore.Query().AnyAsync(c => c.InstallationId == normalizedInstallationId, cancellationToken))
                throw new DomainException($"A connection already exists for GitHub app installation with id '{normalizedInstallationId}'");

            var token = await gitHubAppUserTokenService.GetUserToken(cancellationToken);

            var client = await gitHubWebAppClientProvider.GetGitHubWebAppClient(cancellationToken);
            // The remote call gets the normalized installation id and the raw repository ids. It
            // returns the external connection id that links the local record to the remote one.
            var connectionResponse = await client.CreateConnection(normalizedInstallationId, repositoryIds.ToArray(), token.Value, cancellationToken);
            // The local id is allocated only after the remote connection exists, so failed
            // validation or a failed remote call uses up no local id.
            var id = await connectionStore.AllocateId(cancellationToken);
            // The factory picks the concrete connection type. This service supplies the three ids
            // it needs.
            var connection = connectionFactory(id, connectionResponse.ConnectionId.ToGitHubAppExternalConnectionId(), normalizedInstallationId);

            await connectionStore.Add(connection, cancellationToken);
            // The cache is refreshed only after the connection is stored. It is keyed by the
            // numeric id parsed above.
            await UpdateAccountCache(numericInstallationId, cancellationToken);
            return id;
        }

        private async Task UpdateAccountCache(long installationId, CancellationToken cancellationToken)
        {
            var userClient = await gitHubAppUserTokenService.GetUserClient(cancellationToken);
            // Only installations visible to the current user are searched. If none matches the id,
            // no cache entry is written and creation still succeeds.
            var installation = (await userClient.GitHubApps.GetAllInstallationsForCurrentUser()).Installations.FirstOrDefault(x => x.Id == installationId);
            if (installation == null) return;

            // A null account type is cached as an empty string. The flag is true only when the
            // installation grants access to all repositories.
            await cacheService.UpdateConnectionDetails(installationId.ToString().ToGitHubAppInstallationId(), installation.Account.Id.ToString(), installation.Account.Login,
                installation.Account.AvatarUrl, installation.Account.Type?.ToAccountTypeString() ?? string.Empty, installation.RepositorySelection == InstallationRepositorySelection.All,
                cancellationToken);
        }
    }
}
