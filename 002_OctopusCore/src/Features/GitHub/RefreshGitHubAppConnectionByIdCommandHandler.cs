/*
 * Refreshes the token of one stored GitHub App connection, chosen by id. The handler loads the
 * connection from the store and passes it to the GitHub App service, which performs the refresh;
 * an empty response signals completion.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub
{
    public class RefreshGitHubAppConnectionByIdCommandHandler : IHandleCommand<RefreshGitHubAppConnectionByIdCommand, RefreshGitHubAppConnectionByIdResponse>
    {
        readonly IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore;
        readonly IGitHubAppService gitHubAppService;

        public RefreshGitHubAppConnectionByIdCommandHandler(IGitHubAppService gitHubAppService, IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore)
        {
            this.connectionStore = connectionStore;
            this.gitHubAppService = gitHubAppService;
        }

        public async Task<RefreshGitHubAppConnectionByIdResponse> Handle(RefreshGitHubAppConnectionByIdCommand command, CancellationToken cancellationToken)
        {
            var connection = await connectionStore.GetAsync(command.Id, cancellationToken);
            // Any saving of the refreshed token is up to the service, since this handler writes
            // nothing back to the store itself.
            await gitHubAppService.RefreshConnectionToken(connection, cancellationToken);
            // The response carries no data; success is shown only by the absence of an exception.
            return new RefreshGitHubAppConnectionByIdResponse();
        }
    }
}
