/*
 * Changes which repositories a stored GitHub App connection covers. The handler validates the
 * command, loads the connection and checks update rights, then asks GitHub through a web app
 * client with the current user's token. Only after that remote call returns does it clear the
 * connection's stored token and save the connection.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub
{
    public class ModifyGitHubAppConnectionCommandHandler : IHandleCommand<ModifyGitHubAppConnectionCommand, ModifyGitHubAppConnectionResponse>
    {
        readonly IGitHubAppService gitHubAppService;
        readonly IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore;
        readonly IAccessChecker<GitHubAppConnection> gitHubAppConnectionAccessChecker;
        public ModifyGitHubAppConnectionCommandHandler(IGitHubAppService gitHubAppService, IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore, IAccessChecker<GitHubAppConnection> gitHubAppConnectionAccessChecker)
        {
            this.gitHubAppService = gitHubAppService;
            this.connectionStore = connectionStore;
            this.gitHubAppConnectionAccessChecker = gitHubAppConnectionAccessChecker;
        }

        public async Task<ModifyGitHubAppConnectionResponse> Handle(ModifyGitHubAppConnectionCommand command, CancellationToken cancellationToken)
        {
            // An empty repository list is rejected before the store or GitHub is touched, so a
            // connection cannot be modified to cover no repositories.
            if (!command.RepositoryIds.Any()) throw new DomainException("At least one repository must be provided");

            var connection = await connectionStore.GetAsync(command.Id, cancellationToken);
            // The access check comes before any remote call, so a caller without update rights
            // changes nothing on GitHub.
            gitHubAppConnectionAccessChecker.AssertCanUpdate(connection);
            
            var client = await gitHubAppService.GetGitHubWebAppClient(cancellationToken);
            var token = await gitHubAppService.GetUserToken(cancellationToken);
            // If this remote call throws, the steps below never run and the stored connection
            // keeps its token unchanged.
            await client.ModifyConnection(connection.ExternalConnectionId, command.RepositoryIds.ToArray(), token.Value, cancellationToken);   
            // Clearing the token only changes the object in memory; the Update call below is what
            // persists it.
            connection.ClearToken();
            await connectionStore.Update(connection, cancellationToken);
            return new ModifyGitHubAppConnectionResponse();
        }
    }
}
